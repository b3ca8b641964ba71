/*
 * Credential jobs of the CLI and the Content Packager, run from each program's start against the
 * platform stand-in: browser sign-in (the test opens the printed page the way a browser would),
 * credential tests with a profile, explicit values and the environment, listing, sign-out and
 * removal of profiles, and the resolution errors for missing and malformed values.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace MisaVexPackager.Tests;

/// <summary>
/// Credential tests share the "platform" server fixture. Profiles they save persist under the test
/// home between commands within a test.
/// </summary>
[Collection("platform")]
public sealed class CredentialsTests(PlatformServer server) : PlatformTest(server)
{
    /// <summary>
    /// Starts with only the server address. Tests add or remove the other variables, and xUnit
    /// builds a new instance for each test, so the changes stay within one test.
    /// </summary>
    private readonly Dictionary<string, string?> _environment = new() { ["MISAVEX_PACKAGER_SERVER"] = server.Url };

    [Fact]
    public void CliLoginSavesProfileThatTestsAndLogsOut()
    {
        var login = SignIn("misavex-packager-cli.dll", "credentials", "login");
        Assert.True(login.ExitCode == 0, login.Error);
        Assert.Contains("/sign-in/", login.Output);
        Assert.Contains("Configuration saved. Use --profile local-stand-in for this environment.", login.Output);

        var test = Cli("credentials", "test", "--profile", "local-stand-in");
        Assert.True(test.ExitCode == 0, test.Error);
        Assert.Contains($"MISAVEX Packager credentials are valid for Site ID {PlatformServer.SiteId:D}.", test.Output);
        // The browser profile is the default one, so no --profile is needed either.
        Assert.Equal(0, Cli("credentials", "test").ExitCode);

        // Logout deletes the default profile, so testing it by name afterwards ends with exit code
        // 1.
        var logout = Cli("credentials", "logout");
        Assert.True(logout.ExitCode == 0, logout.Error);
        Assert.Contains("Signed out on this computer.", logout.Output);
        var after = Cli("credentials", "test", "--profile", "local-stand-in");
        Assert.Equal(1, after.ExitCode);
        Assert.Contains("'local-stand-in' was not found", after.Error);
    }

    [Fact]
    public void CliResolvesExplicitValuesAboveTheEnvironmentAndNamesWhatIsWrong()
    {
        // Explicit values use the underscore option names and need no saved profile and no
        // environment.
        var explicitValues = Cli("credentials", "test", "--site_id", PlatformServer.SiteId.ToString(),
            "--access_key", PlatformServer.AccessKey, "--packager_kms_token", PlatformServer.KmsToken);
        Assert.True(explicitValues.ExitCode == 0, explicitValues.Error);
        Assert.Contains("credentials are valid", explicitValues.Output);

        _environment["MISAVEX_PACKAGER_SITE_ID"] = PlatformServer.SiteId.ToString();
        _environment["MISAVEX_PACKAGER_ACCESS_KEY"] = PlatformServer.AccessKey;
        _environment["MISAVEX_PACKAGER_KMS_TOKEN"] = PlatformServer.KmsToken;
        Assert.Equal(0, Cli("credentials", "test").ExitCode);
        // An explicit value wins over the environment, and the server's refusal is reported.
        var refused = Cli("credentials", "test", "--packager_kms_token", "wrong-secret");
        Assert.Equal(1, refused.ExitCode);
        Assert.Contains("MISAVEX returned HTTP 401: The Packager Access Key or KMS Token is not valid.", refused.Error);
        var malformed = Cli("credentials", "test", "--site_id", "not-a-uuid");
        Assert.Equal(1, malformed.ExitCode);
        Assert.Contains("The Site ID must be a UUID", malformed.Error);

        // Without the KMS Token the error names only the missing part. Logout with no profile to
        // act on asks for --profile.
        _environment.Remove("MISAVEX_PACKAGER_KMS_TOKEN");
        var missing = Cli("credentials", "test");
        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("credentials are missing (KMS Token)", missing.Error);
        Assert.Contains("Use --profile <name>", Cli("credentials", "logout").Error);
    }

    [Fact]
    public void CliListsGuidanceOnLinuxAndRemovesAProfile()
    {
        // Only non-Windows systems print the environment-variable guidance for list, so the
        // Windows path skips that check.
        if (!OperatingSystem.IsWindows())
        {
            var list = Cli("credentials", "list");
            Assert.Equal(0, list.ExitCode);
            Assert.Equal("Linux uses MISAVEX_PACKAGER_SITE_ID, MISAVEX_PACKAGER_ACCESS_KEY, and MISAVEX_PACKAGER_KMS_TOKEN environment variables.",
                list.Output.Trim());
        }
        Assert.Equal(0, SignIn("misavex-packager-cli.dll", "credentials", "login").ExitCode);
        // The uppercase name removes the lowercase profile, so profile names match without regard
        // to case.
        var remove = Cli("credentials", "remove", "--profile", "LOCAL-STAND-IN");
        Assert.True(remove.ExitCode == 0, remove.Error);
        Assert.Contains("'local-stand-in' was not found", Cli("credentials", "test", "--profile", "local-stand-in").Error);
    }

    [Fact]
    public void ContentPackagerSignsInWithoutTakingTheDefaultListsAndSignsOut()
    {
        var signIn = SignIn("misavex-content-packager.dll", "sign-in");
        Assert.True(signIn.ExitCode == 0, signIn.Error);
        Assert.Contains("Saved profile: local-stand-in.", signIn.Output);
        // Not made the default: without --profile there are no credentials to resolve.
        Assert.Contains("credentials are missing", Cli("credentials", "test").Error);

        var profiles = Programs.ContentPackager(["profiles"], _environment);
        // Each profile prints as a tab-separated line of name, Site ID in D format and label.
        Assert.Equal($"local-stand-in\t{PlatformServer.SiteId:D}\tLocal stand-in", profiles.Output.Trim());

        var signOut = Programs.ContentPackager(["sign-out", "--profile", "local-stand-in"], _environment);
        Assert.True(signOut.ExitCode == 0, signOut.Error);
        Assert.Equal("", Programs.ContentPackager(["profiles"], _environment).Output.Trim());
    }

    private ProgramResult Cli(params string[] args) => Programs.Cli(args, _environment);

    /// <summary>Runs a sign-in command and opens every address it prints, as a browser would.</summary>
    private ProgramResult SignIn(string assembly, params string[] args)
    {
        // Runs the assembly as a separate process so its output can be read line by line while the
        // command is still waiting for the sign-in page to be opened.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
        foreach (var argument in args) info.ArgumentList.Add(argument);
        // Points HOME at Programs.Home and removes the XDG directories, so any per-user files the
        // program finds through them land in the test home.
        info.Environment["HOME"] = Programs.Home;
        info.Environment.Remove("XDG_CONFIG_HOME");
        info.Environment.Remove("XDG_DATA_HOME");
        foreach (var (name, value) in _environment) info.Environment[name] = value;
        using var process = Process.Start(info)!;
        // A watchdog kills the process tree after one minute so a stuck sign-in cannot hang the
        // run. The catch covers a process that is no longer there to kill.
        _ = Task.Delay(TimeSpan.FromMinutes(1)).ContinueWith(_ => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        // Standard error is drained at the same time, so a full error pipe cannot block the child
        // while standard output is read.
        var error = process.StandardError.ReadToEndAsync();
        var output = new StringBuilder();
        while (process.StandardOutput.ReadLine() is { } line)
        {
            output.AppendLine(line);
            // Plays the browser: each http or https address printed is fetched, and a non-success
            // status throws and fails the test.
            if (Regex.Match(line, @"https?://\S+") is { Success: true } page)
                Http.GetAsync(page.Value).Result.EnsureSuccessStatusCode();
        }
        process.WaitForExit();
        return new ProgramResult(process.ExitCode, output.ToString(), error.Result);
    }
}
