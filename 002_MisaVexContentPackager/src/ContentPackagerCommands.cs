/*
 * Parses command-line arguments and runs the packager's commands: sign-in, sign-out, profile
 * listing, options lookup, packaging, publishing and bootstrap creation. Run takes the first
 * argument as the command and parses the rest into a name-to-value map. It answers help, version
 * and capabilities directly, then checks the options against a per-command allow-list before any
 * credentials are resolved. Commands that reach the service resolve credentials from the profile
 * or server option and write JSON results to standard output. Every failure is raised as an
 * exception, and success always returns 0.
 */
using System.Text.Json;
using MisaVex.Packager.Shared;
using MisaVex.ProtectedContent.Core;

namespace MisaVex.ContentPackager;

public static class ContentPackagerCommands
{
    public const string Version = "0.1.0-preview.4";
    public const string Product = "MISAVEX 6.0 PDF and Web Content Packager";

    private const string Help = """
MISAVEX 6.0 PDF and Web Content Packager — separate UI and CLI
PDF beta: online, view only, device-bound licensing, visible session watermark.
Web bundle preview: one authenticated static folder with a root index.html, on an enabled development server.

sign-in                         Browser login; secure Windows credential storage
profiles                        List saved environment profiles (no secrets)
options --profile NAME          Applications, license profiles and verified storage
package --profile NAME --input document.pdf --output EMPTY_FOLDER
        --application-id UUID [--license-profile-id UUID for legacy profiles or web bundles]
        --title TITLE --content-id ID [--content-kind pdf|web]
        [--storage-connection-id UUID] [--no-upload]
        For web, --input is the static folder and --output is outside it.
publish --profile NAME --input EXISTING_OUTPUT_FOLDER
bootstrap --profile NAME --application-id UUID --release-id UUID
          --device-public-key PUBLIC_PEM --output NEW_BOOTSTRAP_JSON
sign-out --profile NAME         Revokes this shared sign-in profile
capabilities | version | help

On Linux/automation, use MISAVEX_PACKAGER_SERVER, MISAVEX_PACKAGER_SITE_ID,
MISAVEX_PACKAGER_ACCESS_KEY and MISAVEX_PACKAGER_KMS_TOKEN environment variables.
No API secret or clear key is accepted on the command line.
Publication retry authenticates the original file and reuses its key/release.
""";

    public static async Task<int> Run(string[] args, CancellationToken ct)
    {
        // With no arguments the command defaults to help. Options are parsed before the command is
        // examined, so a malformed option, such as a trailing --title with no value, fails even
        // for help or version.
        var command = args.FirstOrDefault() ?? "help";
        var values = Parse(args.Skip(1).ToArray());

        if (command is "help" or "--help" or "-h")
        {
            Console.WriteLine(Help); return 0;
        }

        if (command is "version" or "--version")
        {
            Console.WriteLine($"{Product} {Version}"); return 0;
        }

        if (command == "capabilities")
        {
            Console.WriteLine("{\"pdf\":true,\"encryptedWeb\":true,\"media\":false}"); return 0;
        }

        // Each command has a fixed set of accepted option names, and sign-in and profiles accept
        // none. An unrecognised command is rejected here, before any option is checked.
        var allowed = command switch
        {
            "package" => new[] { "profile", "server", "input", "output", "application-id", "license-profile-id", "storage-connection-id", "title", "content-id", "no-upload", "content-kind" },
            "publish" => new[] { "profile", "server", "input" },
            "options" => new[] { "profile", "server" },
            "bootstrap" => new[] { "profile", "server", "application-id", "release-id", "device-public-key", "output" },
            "sign-in" or "profiles" => Array.Empty<string>(),
            "sign-out" => new[] { "profile" },
            _ => throw new ArgumentException("Unknown content Packager command. Run help.")
        };

        // Names are compared case-sensitively, so --Profile is rejected rather than treated as
        // --profile.
        if (values.Keys.Any(key => !allowed.Contains(key, StringComparer.Ordinal)))
        {
            throw new ArgumentException("Unsupported option for this content Packager command. " +
                                        "Run help; media and clear-key options are not accepted.");
        }

        switch (command)
        {
            case "sign-in":
            {
                var saved = await PackagerBrowserLogin.SignInAsync(Console.WriteLine, ct, false);
                Console.WriteLine($"Saved profile: {saved.Name}. Use --profile with this name; the existing media default was preserved.");
                break;
            }
            case "sign-out":
            {
                var profile = PackagerCredentialProfileStore.Get(values.GetValueOrDefault("profile"));
                await PackagerBrowserLogin.SignOutAsync(profile, ct);
                Console.WriteLine("Signed out on this computer. Sign in again to reuse your Packager integration.");
                break;
            }
            case "profiles":
                foreach (var profile in PackagerCredentialProfileStore.List())
                    Console.WriteLine($"{profile.Name}\t{profile.SiteId:D}\t{profile.EnvironmentName}");
                break;
            case "options":
            {
                using var api = new PdfPackagingApiClient(ResolveCredentials(values));
                Console.WriteLine(JsonSerializer.Serialize(
                    await api.Options(ct, true, true),
                    ContentLicenses.Json));
                break;
            }
            case "package":
            {
                // Guid.Parse throws a FormatException for malformed identifiers. The license
                // profile is optional: when it is omitted, profileId stays null and null compared
                // with Guid.Empty is false. So only an explicitly empty GUID is rejected, for
                // either the profile or the application.
                var applicationId = Guid.Parse(Required(values, "application-id"));
                var profileText = values.TryGetValue("license-profile-id", out var id)
                    ? id
                    : null;
                Guid? profileId = profileText is null ? null : Guid.Parse(profileText);
                if (applicationId == Guid.Empty || profileId == Guid.Empty)
                    throw new ArgumentException("Select a valid application and document license profile.");
                if (values.TryGetValue("no-upload", out var noUpload) && noUpload != "true")
                    throw new ArgumentException("--no-upload is a flag without a value.");
                // When --content-kind is absent the kind defaults to pdf, and any value other than
                // pdf or web is rejected.
                var kind = values.GetValueOrDefault("content-kind", "pdf") switch
                {
                    "pdf" => ProtectedPackageKind.Document,
                    "web" => ProtectedPackageKind.StaticWeb,
                    _ => throw new ArgumentException("Choose --content-kind pdf or web.")
                };
                // For web packages the content ID goes through ContentIdentifier.FromName, while
                // PDF packages use it as typed. Upload happens unless --no-upload is present, and
                // the storage connection is parsed only when it is given.
                var receipt = await PdfPackagingEngine.Package(
                    ResolveCredentials(values), applicationId,
                    Required(values, "title"),
                    kind == ProtectedPackageKind.StaticWeb
                        ? ContentIdentifier.FromName(Required(values, "content-id"))
                        : Required(values, "content-id"),
                    Required(values, "input"), Required(values, "output"),
                    !values.ContainsKey("no-upload"), ct,
                    values.TryGetValue("storage-connection-id", out var storage)
                        ? Guid.Parse(storage) : null,
                    profileId,
                    kind);
                Console.WriteLine(JsonSerializer.Serialize(receipt, ContentLicenses.Json));
                break;
            }
            case "publish":
            {
                var receipt = await PdfPackagingEngine.Publish(
                    ResolveCredentials(values), Required(values, "input"), ct);
                Console.WriteLine(JsonSerializer.Serialize(receipt, ContentLicenses.Json));
                break;
            }
            case "bootstrap":
            {
                var devicePath = Required(values, "device-public-key");
                // The key file's size is checked before the file is read, so a file over 8192
                // bytes is refused without loading it. FileInfo.Length throws if the path does not
                // exist.
                if (new FileInfo(devicePath).Length > 8192)
                    throw new InvalidDataException("Device public key exceeds limits.");
                using var api = new PdfPackagingApiClient(ResolveCredentials(values));
                var bootstrap = await api.Bootstrap(Guid.Parse(Required(values, "application-id")),
                    Guid.Parse(Required(values, "release-id")),
                    await File.ReadAllTextAsync(devicePath, ct), ct);
                // The output file is opened only after the service returns the bootstrap.
                // FileMode.CreateNew makes opening fail if the file already exists, so an existing
                // file is never overwritten.
                await using var output = new FileStream(Required(values, "output"), FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                await JsonSerializer.SerializeAsync(output, bootstrap, ContentLicenses.Json, ct);
                Console.WriteLine("Short-lived device-bound test bootstrap created. Use only with authorized beta testing or backend entitlement checks.");
                break;
            }
            default: throw new ArgumentException("Unsupported command.");
        }

        return 0;
    }

    internal static Dictionary<string, string> Parse(string[] args)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index < args.Length; index++)
        {
            // Every token must start with -- and have at least one character after it, so
            // positional arguments and a bare -- are rejected.
            if (!args[index].StartsWith("--", StringComparison.Ordinal) || args[index].Length < 3)
                throw new ArgumentException("Options must use --name value.");
            var name = args[index][2..];
            // no-upload is the only flag and takes no value. Any other name consumes the next
            // token, which must not start with --, so values beginning with -- cannot be supplied.
            // For example, --profile dev --no-upload gives profile=dev and no-upload=true.
            var value = name is "no-upload"
                ? "true"
                : (++index < args.Length && !args[index].StartsWith("--", StringComparison.Ordinal))
                    ? args[index]
                    : throw new ArgumentException($"Missing --{name} value.");
            // Repeating an option is an error, rather than letting the later value win.
            if (!result.TryAdd(name, value)) throw new ArgumentException($"Duplicate --{name} option.");
        }
        return result;
    }

    /// <summary>
    /// A missing option and a value that is empty or whitespace both produce the same Supply --name
    /// error.
    /// </summary>
    private static string Required(Dictionary<string, string> values, string key)
        => values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value : throw new ArgumentException($"Supply --{key}.");

    /// <summary>
    /// Only the profile and server options are forwarded, and either may be null when it was not
    /// supplied. The remaining six parameters are always passed as null.
    /// </summary>
    private static ResolvedPackagerCredentials ResolveCredentials(Dictionary<string, string> values)
        => PackagerCredentialProfileStore.Resolve(
            values.GetValueOrDefault("profile"),
            values.GetValueOrDefault("server"),
            null, null, null, null, null, null);
}
