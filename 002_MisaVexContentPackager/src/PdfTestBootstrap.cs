/*
 * Holds a test session's identifier, token, challenge and expiry; a null SafePolicy is left out of
 * the serialized JSON entirely.
 */
using System.Text.Json.Serialization;
using MisaVex.ProtectedContent.Core;

namespace MisaVex.ContentPackager;

public sealed record PdfTestBootstrap(
    Guid SessionId,
    string SessionToken,
    string Challenge,
    DateTimeOffset ExpiresAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PdfWindowsPolicy? SafePolicy = null);
