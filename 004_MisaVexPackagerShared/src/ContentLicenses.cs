/*
 * Holds the JSON settings shared by the protected-content clients: the service's camelCase
 * replies, the release receipts and the printed results all use the same web defaults.
 */
using System.Text.Json;

namespace MisaVex.ProtectedContent.Core;

public static class ContentLicenses
{
    /// <summary>
    /// Web defaults: camelCase names on write, case-insensitive names on read.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);
}
