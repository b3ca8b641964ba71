/*
 * Keeps the saved MISAVEX Packager profiles and resolves the credentials a command uses. Profiles
 * (without their secret) are a JSON list in the configuration directory; each profile's KMS Token
 * goes to Windows Credential Manager on Windows and, elsewhere, to a JSON file in the same
 * directory that only the user can read. Resolve takes explicit values first, then the named or
 * default profile, then the MISAVEX_PACKAGER_* environment variables, and for the server finally
 * the built-in address; a missing or malformed value ends in a message saying what to supply.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace MisaVex.Packager.Shared;

/// <summary>Saved profiles and the resolution of platform credentials.</summary>
public static class PackagerCredentialProfileStore
{
    /// <summary>The platform server used when neither an option, a profile nor the environment names one.</summary>
    internal const string DefaultServer = "https://packaging.mediapack.example";

    private const string ProfilesFile = "profiles.json";
    private const string SecretsFile = "profile-secrets.json";
    private const string CredentialTargetPrefix = "MISAVEX Packager/";

    /// <summary>
    /// Resolves each value from the explicit argument, then the named profile (or the default one
    /// when no name is given), then the environment: MISAVEX_PACKAGER_SERVER and, unless other
    /// variable names are passed, MISAVEX_PACKAGER_SITE_ID, MISAVEX_PACKAGER_ACCESS_KEY and
    /// MISAVEX_PACKAGER_KMS_TOKEN. The server falls back to the built-in address.
    /// </summary>
    public static ResolvedPackagerCredentials Resolve(string? profile, string? server, string? siteId = null,
        string? accessKey = null, string? kmsToken = null, string? siteIdVariable = null,
        string? accessKeyVariable = null, string? kmsTokenVariable = null)
    {
        // A named profile must exist; without a name the default profile is used when there is one.
        var saved = string.IsNullOrWhiteSpace(profile) ? List().FirstOrDefault(p => p.IsDefault) : Get(profile);
        var resolvedServer = Blank(server) ?? saved?.Server ?? ConfiguredServer();
        var siteText = Blank(siteId) ?? saved?.SiteId.ToString("D") ?? Variable(siteIdVariable ?? "MISAVEX_PACKAGER_SITE_ID");
        var access = Blank(accessKey) ?? saved?.AccessKey ?? Variable(accessKeyVariable ?? "MISAVEX_PACKAGER_ACCESS_KEY");
        var token = Blank(kmsToken);
        if (token is null && saved is not null)
        {
            // An expired browser sign-in no longer lends its token.
            if (saved.ExpiresAt is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow)
                throw new InvalidOperationException($"The browser sign-in of profile '{saved.Name}' expired. Sign in again.");
            token = ReadKmsToken(saved);
        }
        token ??= Variable(kmsTokenVariable ?? "MISAVEX_PACKAGER_KMS_TOKEN");

        var missing = new[] { ("Site ID", siteText), ("Access Key", access), ("KMS Token", token) }
            .Where(item => item.Item2 is null).Select(item => item.Item1).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException(
                $"MISAVEX Packager credentials are missing ({string.Join(", ", missing)}). Use --profile, sign in with " +
                "credentials login, or set MISAVEX_PACKAGER_SITE_ID, MISAVEX_PACKAGER_ACCESS_KEY and MISAVEX_PACKAGER_KMS_TOKEN.");
        if (!Guid.TryParse(siteText, out var site) || site == Guid.Empty)
            throw new InvalidOperationException("The Site ID must be a UUID (xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx).");
        return new ResolvedPackagerCredentials(CheckServer(resolvedServer), site, access!, token!);
    }

    /// <summary>The named profile (names match case-insensitively), or the default one for a blank name.</summary>
    public static PackagerCredentialProfile Get(string? name)
    {
        var profiles = List();
        if (string.IsNullOrWhiteSpace(name))
            return profiles.FirstOrDefault(p => p.IsDefault)
                   ?? throw new InvalidOperationException("There is no default MISAVEX Packager profile. Use --profile <name> or sign in.");
        return profiles.FirstOrDefault(p => SameName(p.Name, name))
               ?? throw new InvalidOperationException($"The MISAVEX Packager profile '{name.Trim()}' was not found.");
    }

    /// <summary>Every saved profile, in the order they were first saved.</summary>
    public static IReadOnlyList<PackagerCredentialProfile> List()
    {
        PackagerLocalState.EnsureMigrated();
        var path = Path.Combine(PackagerLocalState.ConfigurationDirectory, ProfilesFile);
        if (!File.Exists(path)) return [];
        return JsonSerializer.Deserialize<List<PackagerCredentialProfile>>(File.ReadAllText(path), PackagerLocalState.Json) ?? [];
    }

    /// <summary>
    /// Saves (or replaces, by name) a profile and its KMS Token. A default profile is made the only
    /// default; otherwise the default marks stay as they were.
    /// </summary>
    public static PackagerCredentialProfile Save(string name, string server, Guid siteId, string accessKey,
        string kmsToken, bool makeDefault, string? browserCredentialId = null, string? displayName = null,
        string? environmentName = null, DateTimeOffset? expiresAt = null)
    {
        name = Blank(name) ?? throw new ArgumentException("Enter a profile name.");
        if (siteId == Guid.Empty) throw new ArgumentException("Enter a valid Site ID UUID.");
        var access = Blank(accessKey) ?? throw new ArgumentException("Enter the Packager Access Key.");
        var token = Blank(kmsToken) ?? throw new ArgumentException("Enter the Packager KMS Token.");
        var profiles = List().ToList();
        var index = profiles.FindIndex(p => SameName(p.Name, name));
        var profile = new PackagerCredentialProfile(name, CheckServer(server), siteId, access,
            makeDefault || (index >= 0 && profiles[index].IsDefault),
            browserCredentialId, displayName, environmentName, expiresAt);
        if (makeDefault) profiles = profiles.Select(p => p with { IsDefault = false }).ToList();
        if (index >= 0) profiles[index] = profile;
        else profiles.Add(profile);
        WriteSecret(name, access, token);
        WriteFile(ProfilesFile, JsonSerializer.Serialize(profiles, PackagerLocalState.Json), false);
        return profile;
    }

    /// <summary>The KMS Token kept for the profile.</summary>
    public static string ReadKmsToken(PackagerCredentialProfile profile)
    {
        var token = OperatingSystem.IsWindows()
            ? WindowsCredentials.Read(CredentialTargetPrefix + Key(profile.Name))
            : ReadSecrets().GetValueOrDefault(Key(profile.Name));
        return Blank(token) ?? throw new InvalidOperationException(
            $"The KMS Token of profile '{profile.Name}' is missing. Save the profile again or sign in again.");
    }

    /// <summary>Removes the profile and its KMS Token.</summary>
    public static void Delete(string name)
    {
        var profile = Get(Blank(name) ?? throw new ArgumentException("Supply --profile."));
        if (OperatingSystem.IsWindows()) WindowsCredentials.Delete(CredentialTargetPrefix + Key(profile.Name));
        else
        {
            var secrets = ReadSecrets();
            if (secrets.Remove(Key(profile.Name))) WriteFile(SecretsFile, JsonSerializer.Serialize(secrets, PackagerLocalState.Json), true);
        }
        WriteFile(ProfilesFile, JsonSerializer.Serialize(List().Where(p => !SameName(p.Name, profile.Name)), PackagerLocalState.Json), false);
    }

    /// <summary>The server named by MISAVEX_PACKAGER_SERVER, else the built-in address.</summary>
    internal static string ConfiguredServer() => Variable("MISAVEX_PACKAGER_SERVER") ?? DefaultServer;

    /// <summary>The trimmed server address; throws unless it is an absolute HTTP or HTTPS URL.</summary>
    internal static string CheckServer(string server)
    {
        var value = server.Trim();
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException($"The server must be an absolute HTTP or HTTPS URL: {value}");
        return value;
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? Variable(string name) => Blank(Environment.GetEnvironmentVariable(name));

    private static bool SameName(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string Key(string name) => name.Trim().ToLowerInvariant();

    private static void WriteSecret(string name, string accessKey, string token)
    {
        if (OperatingSystem.IsWindows())
        {
            WindowsCredentials.Write(CredentialTargetPrefix + Key(name), accessKey, token);
            return;
        }
        var secrets = ReadSecrets();
        secrets[Key(name)] = token;
        WriteFile(SecretsFile, JsonSerializer.Serialize(secrets, PackagerLocalState.Json), true);
    }

    private static Dictionary<string, string> ReadSecrets()
    {
        var path = Path.Combine(PackagerLocalState.ConfigurationDirectory, SecretsFile);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), PackagerLocalState.Json) ?? []
            : [];
    }

    private static void WriteFile(string fileName, string text, bool secret)
        => PackagerLocalState.ReplaceFile(Path.Combine(PackagerLocalState.ConfigurationDirectory, fileName), text, secret);

    /// <summary>Generic credentials of Windows Credential Manager (advapi32 Cred* functions).</summary>
    private static class WindowsCredentials
    {
        private const int GenericType = 1;
        private const int PersistLocalMachine = 2;
        private const int NotFound = 1168;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string? Comment;
            public uint LastWrittenLow;
            public uint LastWrittenHigh;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string? TargetAlias;
            public string? UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref Credential credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        public static void Write(string target, string userName, string secret)
        {
            var blob = Marshal.StringToCoTaskMemUni(secret);
            try
            {
                var credential = new Credential
                {
                    Type = GenericType, TargetName = target, UserName = userName, Persist = PersistLocalMachine,
                    CredentialBlob = blob, CredentialBlobSize = secret.Length * 2,
                };
                if (!CredWrite(ref credential, 0))
                    throw new InvalidOperationException($"Windows Credential Manager refused the KMS Token (error {Marshal.GetLastWin32Error()}).");
            }
            finally
            {
                Marshal.ZeroFreeCoTaskMemUnicode(blob);
            }
        }

        public static string? Read(string target)
        {
            if (!CredRead(target, GenericType, 0, out var pointer)) return null;
            try
            {
                var credential = Marshal.PtrToStructure<Credential>(pointer);
                return Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
            }
            finally
            {
                CredFree(pointer);
            }
        }

        public static void Delete(string target)
        {
            if (!CredDelete(target, GenericType, 0) && Marshal.GetLastWin32Error() != NotFound)
                throw new InvalidOperationException($"Windows Credential Manager could not remove the KMS Token (error {Marshal.GetLastWin32Error()}).");
        }
    }
}
