/*
 * Splits a command line into a lowercased command (the first argument, or help when there is none)
 * and a case-insensitive map from option names to every value given for them, in order. Parse
 * fills the map once; the readers then look names up through NormalizeName, so a lookup matches
 * however the option was spelled.
 */
using System.Collections.Generic;

namespace MisaVex.CliPackager;

public sealed class CliArguments
{
    private readonly Dictionary<string, List<string>> _values = new(StringComparer.OrdinalIgnoreCase);

    public string Command { get; private init; } = "help";

    public static CliArguments Parse(string[] args)
    {
        var parsed = new CliArguments
        {
            Command = args.Length == 0 ? "help" : args[0].Trim().ToLowerInvariant()
        };

        // Holds the last option that may take extra bare values. Only input-file, audio and
        // subtitle do, so "--audio a.mp4 b.mp4" stores both files under audio.
        string? current = null;
        for (var index = 1; index < args.Length; index++)
        {
            var argument = args[index];
            if (argument.StartsWith("--", StringComparison.Ordinal))
            {
                var name = NormalizeName(argument[2..]);
                var value = "true";
                // The next argument becomes the value unless it is another option or one of the
                // short forms. Otherwise the option acts as a flag with the value true, e.g.
                // "--force -o out" gives force=true and output=out.
                if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal) &&
                    args[index + 1] is not ("-i" or "-o" or "-f"))
                {
                    value = args[++index];
                }

                if (!parsed._values.TryGetValue(name, out var values))
                {
                    values = [];
                    parsed._values[name] = values;
                }

                values.Add(value);
                current = name is "input-file" or "audio" or "subtitle" ? name : null;
                continue;
            }

            if (argument is "-i" or "-o" or "-f")
            {
                var name = argument switch
                {
                    "-i" => "input-file",
                    "-o" => "output",
                    _ => "force"
                };
                var value = "true";
                if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal) &&
                    args[index + 1] is not ("-i" or "-o" or "-f"))
                    value = args[++index];
                if (!parsed._values.TryGetValue(name, out var values))
                {
                    values = [];
                    parsed._values[name] = values;
                }

                values.Add(value);
                current = name is "input-file" or "audio" or "subtitle" ? name : null;
                continue;
            }

            // A bare word right after the credentials command becomes the action and replaces any
            // earlier --action value, e.g. "credentials list".
            if (index == 1 && parsed.Command == "credentials")
            {
                parsed._values["action"] = [argument];
                continue;
            }

            // Any other bare word that does not follow a multi-value option stops parsing with an
            // error.
            if (current == null)
                throw new ArgumentException($"Unexpected argument: {argument}");

            parsed._values[current].Add(argument);
        }

        return parsed;
    }

    public string Require(string name) => Optional(name) ??
                                          throw new ArgumentException($"Missing required --{name} argument.");

    /// <summary>
    /// Only the last occurrence counts: "--output a --output b" gives b, and a blank last value
    /// gives null even when earlier ones were set.
    /// </summary>
    public string? Optional(string name)
    {
        return _values.TryGetValue(NormalizeName(name), out var values) && values.Count > 0 &&
               !string.IsNullOrWhiteSpace(values[^1])
            ? values[^1]
            : null;
    }

    public IReadOnlyList<string> Many(string name)
    {
        return _values.TryGetValue(NormalizeName(name), out var values)
            ? values.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray()
            : [];
    }

    /// <summary>
    /// A flag given with no value stores true, so "--force" is on while "--force no" is off.
    /// </summary>
    public bool Flag(string name)
    {
        return _values.TryGetValue(NormalizeName(name), out var values) && values.Count > 0 &&
               values[^1].Trim().ToLowerInvariant() is "true" or "1" or "yes";
    }

    public bool Has(string name) => _values.ContainsKey(NormalizeName(name));

    public IReadOnlyCollection<string> Names => _values.Keys;

    /// <summary>
    /// Turns underscores into dashes and lowercases, so --Output_Dir becomes output-dir and then
    /// the alias output.
    /// </summary>
    private static string NormalizeName(string name)
    {
        return name.Trim().Replace('_', '-').ToLowerInvariant() switch
        {
            "output-dir" => "output",
            var normalized => normalized
        };
    }
}
