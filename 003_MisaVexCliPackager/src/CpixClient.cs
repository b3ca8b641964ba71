/*
 * Builds a key-request XML document for one packaging output and turns the service's reply into
 * in-memory keys for that same output. BuildRequest writes one ContentKey and one usage rule per
 * output key, plus one DRMSystem entry for every pairing of a requested system with a key.
 * ParseResponse reads the reply with a restricted XML reader and accepts only KIDs that were
 * requested. Each accepted KID must keep its requested track label and carry a 16-byte base64
 * value. NormalizeKid puts request and reply KIDs into one form so they can be compared.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MisaVex.CliPackager;

/// <summary>Builds CPIX requests and parses the PSKC key material in CPIX responses.</summary>
public static class CpixClient
{
    private static readonly XNamespace Cpix = "urn:dashif:org:cpix";
    private static readonly XNamespace Pskc = "urn:ietf:params:xml:ns:keyprov:pskc";
    /// <summary>
    /// Maps the lowercase DRM names used in output.DrmSystems to the systemId GUIDs written into
    /// the request; lookup is ordinal, so a name in another case is rejected.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SystemIds = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["widevine"] = "edef8ba9-79d6-4ace-a3c8-27dcd51d21ed",
        ["playready"] = "9a04f079-9840-4286-ab92-e65be0885f95",
        ["fairplay"] = "94ce86fb-07ff-4f43-adb8-93d2fa968ca2",
        ["wiseplay"] = "3d5e6d35-9b9a-41e8-b843-dd3c6e72c42c"
    };

    /// <summary>
    /// Uses the session's first effective output; an empty output list throws.
    /// </summary>
    public static byte[] BuildRequest(PackagingSession session) => BuildRequest(session, session.EffectiveOutputs[0]);

    public static byte[] BuildRequest(PackagingSession session, PackagingOutput output)
    {
        using var stream = new MemoryStream();
        // CloseOutput = false leaves the stream readable for ToArray after the writer is finished.
        using var writer = XmlWriter.Create(stream, new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true,
            OmitXmlDeclaration = false,
            CloseOutput = false
        });
        writer.WriteStartDocument();
        writer.WriteStartElement("cpix", "CPIX", Cpix.NamespaceName);
        // The output id in N form (32 hex digits) is joined with a fresh GUID, so repeated
        // requests for the same output never share an id.
        writer.WriteAttributeString("id", $"misavex-cli-{output.OutputId:N}-{Guid.NewGuid():N}");
        writer.WriteAttributeString("contentId", session.ContentId);
        writer.WriteAttributeString("version", "2.3");
        writer.WriteStartElement("cpix", "ContentKeyList", Cpix.NamespaceName);
        foreach (var key in output.Keys)
        {
            writer.WriteStartElement("cpix", "ContentKey", Cpix.NamespaceName);
            writer.WriteAttributeString("kid", key.KeyId);
            writer.WriteAttributeString("commonEncryptionScheme", output.EncryptionScheme);
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteStartElement("cpix", "DRMSystemList", Cpix.NamespaceName);
        // For each name, one DRMSystem element is written per key, so 2 systems and 3 keys give 6
        // elements. An unknown name throws part-way through, and no bytes are returned.
        foreach (var system in output.DrmSystems)
        {
            if (!SystemIds.TryGetValue(system, out var systemId))
                throw new InvalidOperationException($"The CLI does not support {system} packaging signaling.");
            foreach (var key in output.Keys)
            {
                writer.WriteStartElement("cpix", "DRMSystem", Cpix.NamespaceName);
                writer.WriteAttributeString("kid", key.KeyId);
                writer.WriteAttributeString("systemId", systemId);
                writer.WriteEndElement();
            }
        }
        writer.WriteEndElement();
        writer.WriteStartElement("cpix", "ContentKeyUsageRuleList", Cpix.NamespaceName);
        foreach (var key in output.Keys)
        {
            writer.WriteStartElement("cpix", "ContentKeyUsageRule", Cpix.NamespaceName);
            writer.WriteAttributeString("kid", key.KeyId);
            // Only the exact value "audio" maps to AUDIO; any other track type, such as
            // "subtitle", is sent as VIDEO, while the label keeps the raw value.
            writer.WriteAttributeString("intendedTrackType", key.TrackType == "audio" ? "AUDIO" : "VIDEO");
            writer.WriteStartElement("cpix", "LabelFilter", Cpix.NamespaceName);
            writer.WriteAttributeString("label", key.TrackType);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndDocument();
        // The writer buffers its output, so it must flush before the stream is copied.
        writer.Flush();
        return stream.ToArray();
    }

    public static IReadOnlyList<ClearPackagingKey> ParseResponse(byte[] responseBody, PackagingSession session) =>
        ParseResponse(responseBody, session.EffectiveOutputs[0]);

    public static IReadOnlyList<ClearPackagingKey> ParseResponse(byte[] responseBody, PackagingSession session, PackagingOutput output) =>
        ParseResponse(responseBody, output);

    /// <summary>
    /// Parses the reply against the requested keys. Every key it builds is returned on success or
    /// disposed on failure.
    /// </summary>
    private static IReadOnlyList<ClearPackagingKey> ParseResponse(byte[] responseBody, PackagingOutput output)
    {
        using var bodyStream = new MemoryStream(responseBody, false);
        // A DOCTYPE makes the load throw. No external resources are resolved, and documents over
        // 512,000 characters are rejected.
        var settings = new XmlReaderSettings
        {
                DtdProcessing = DtdProcessing.Prohibit, 
                XmlResolver = null, 
                MaxCharactersInDocument = 512_000, 
                IgnoreComments = true, 
                IgnoreWhitespace = true
        };
        
        using var reader = XmlReader.Create(bodyStream, settings);

        var document = XDocument.Load(reader, LoadOptions.None);
        var root = document.Root ?? throw new FormatException("The CPIX response is empty.");
        
        // Maps each normalized rule KID to its trimmed, lowercased label. A missing list yields an
        // empty map, and a repeated KID makes ToDictionary throw.
        var usageRuleTracks = root.Element(Cpix + "ContentKeyUsageRuleList")
            ?.Elements(Cpix + "ContentKeyUsageRule")
            .Select(rule => new
            {
                Kid = NormalizeKid((string?)rule.Attribute("kid") ?? string.Empty),
                Track = ((string?)rule.Element(Cpix + "LabelFilter")?.Attribute("label") ?? string.Empty).Trim().ToLowerInvariant()
            })
            .ToDictionary(item => item.Kid, item => item.Track, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);


        var requestedTracks = output.Keys.ToDictionary(key => NormalizeKid(key.KeyId), key => key.TrackType, StringComparer.OrdinalIgnoreCase);
        var keys = new List<ClearPackagingKey>();
        try
        {       
            var contentKeys = root.Element(Cpix + "ContentKeyList")?.Elements(Cpix + "ContentKey") ?? [];
            foreach (var contentKey in contentKeys)
            {            
                var kid = NormalizeKid((string?)contentKey.Attribute("kid") ?? string.Empty);
                if (!requestedTracks.TryGetValue(kid, out var expectedTrack)) 
                    throw new FormatException($"The CPIX response contains unexpected KID {kid}.");
               
                // A KID with no usage rule falls back to its requested track, so a missing rule
                // does not cause a rejection.
                var actualTrack = usageRuleTracks.TryGetValue(kid, out var usageRuleTrack) ? usageRuleTrack : expectedTrack;
                if (!actualTrack.Equals(expectedTrack, StringComparison.Ordinal))
                    throw new FormatException($"The CPIX response changed the track binding for KID {kid}.");
                            
                var secret = contentKey.Element(Cpix + "Data")?.Element(Pskc + "Secret")?.Element(Pskc + "PlainValue")?.Value;
                if (string.IsNullOrWhiteSpace(secret))
                    throw new FormatException($"The CPIX response did not provide key material for KID {kid}.");
                
                // Invalid base64 throws FormatException here, and the catch below disposes the
                // keys built so far.
                var keyMaterial = Convert.FromBase64String(secret);
                if (keyMaterial.Length != 16)
                {
                    // The buffer is cleared before the throw because no ClearPackagingKey owns it
                    // yet.
                    CryptographicOperations.ZeroMemory(keyMaterial);
                    throw new FormatException("MISAVEX content keys must contain exactly 16 bytes.");
                }
                keys.Add(new ClearPackagingKey(kid, actualTrack, keyMaterial));
            }
            // Unexpected KIDs were already rejected above, so fewer distinct KIDs mean a requested
            // key was missing from the reply.
            if (keys.Select(key => key.KeyId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != requestedTracks.Count)
                throw new FormatException("The CPIX response did not return every package-output key.");
            return keys;
        }
        catch
        {
            // Only the keys already handed to ClearPackagingKey are disposed, and the original
            // exception is rethrown unchanged.
            foreach (var key in keys) key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Accepts any format Guid.TryParse reads and emits the hyphenated form, so
    /// "ABCDEF00112233445566778899AABBCC" becomes "abcdef00-1122-3344-5566-778899aabbcc". Text that
    /// is not a UUID throws.
    /// </summary>
    private static string NormalizeKid(string value) =>
        Guid.TryParse(value, out var guid) ? guid.ToString("D").ToLowerInvariant() : throw new FormatException("A CPIX KID is not a valid UUID.");
}
