/*
 * Rewrites a DASH manifest in place so each audio adaptation set is split into one set per source
 * audio input. Representations are matched to inputs by segment paths that begin with the input's
 * output name. Each new set gets the input's label and language. Every clone after the first gets
 * a fresh id above the highest existing one. A missing manifest file is skipped without error.
 */
using System.Globalization;
using System.Xml.Linq;

namespace MisaVex.CliPackager;

internal static class DashAudioTrackWriter
{
    public static void Apply(string path, IReadOnlyList<MediaAudioInput> inputs)
    {
        if (!File.Exists(path))
        {
            return;
        }
        // Whitespace is preserved on load and formatting is disabled on save, so untouched parts
        // of the manifest keep their layout.
        var document = XDocument.Load(path, LoadOptions.PreserveWhitespace);
        var ns = document.Root!.Name.Namespace;
        var adaptationSets = document.Descendants(ns + "AdaptationSet").ToArray();
        // Ids that are missing or not numeric count as 0, and with no adaptation sets at all
        // DefaultIfEmpty yields 0.
        var nextId = adaptationSets
            .Select(set => uint.TryParse((string?)set.Attribute("id"), out var id) ? id : 0)
            .DefaultIfEmpty()
            .Max();
        // For example, two inputs labelled "English" with language "en" at indexes 0 and 2 become
        // "English (1)" and "English (3)".
        var labels = inputs
            .Select((input, index) => new
            {
                Input = input,
                // Only duplicate labels need disambiguation.
                Label = inputs.Count(other => other.Label == input.Label && other.Language == input.Language) > 1
                    ? $"{input.Label} ({index + 1})"
                    : input.Label
            })
            .ToArray();

        foreach (var set in adaptationSets.Where(set => (string?)set.Attribute("contentType") == "audio"))
        {
            // Backslashes become slashes and leading dots and slashes are stripped, so
            // "./audio_en/init.mp4" matches output name "audio_en".
            var representations = set.Elements(ns + "Representation").ToArray()
                .Select(rep => new
                {
                    Representation = rep,
                    Track = labels.FirstOrDefault(item => rep.DescendantsAndSelf().Attributes()
                        .Where(attribute => attribute.Name.LocalName is "initialization" or "media")
                        .Select(attribute => attribute.Value.Replace('\\', '/').TrimStart('.', '/'))
                        .Concat(rep.Elements(ns + "BaseURL").Select(element => element.Value.TrimStart('.', '/')))
                        .Any(value => value.StartsWith(item.Input.OutputName + "/", StringComparison.Ordinal)))
                })
                .ToArray();
            // A set is left untouched unless every representation maps to an input.
            if (representations.Length == 0 || representations.Any(item => item.Track is null))
            {
                continue;
            }
            var first = true;
            foreach (var track in representations.GroupBy(item => item.Track!))
            {
                // The deep copy keeps attributes and shared children such as segment templates;
                // only its representations and labels are replaced.
                var clone = new XElement(set);
                foreach (var representation in clone.Elements(ns + "Representation").ToArray())
                {
                    representation.Remove();
                }
                foreach (var label in clone.Elements(ns + "Label").ToArray())
                {
                    label.Remove();
                }
                clone.AddFirst(new XElement(ns + "Label", track.Key.Label));
                if (!string.IsNullOrEmpty(track.Key.Input.Language))
                {
                    clone.SetAttributeValue("lang", track.Key.Input.Language);
                }
                if (!first)
                {
                    // checked makes id overflow past uint.MaxValue throw instead of wrapping to a
                    // duplicate id.
                    clone.SetAttributeValue("id", checked(++nextId).ToString(CultureInfo.InvariantCulture));
                }
                foreach (var representation in track)
                {
                    clone.Add(new XElement(representation.Representation));
                }
                // Inserting each clone before the original keeps the new sets in place and in
                // order until the original is removed.
                set.AddBeforeSelf(clone);
                first = false;
            }
            set.Remove();
        }
        document.Save(path, SaveOptions.DisableFormatting);
    }
}
