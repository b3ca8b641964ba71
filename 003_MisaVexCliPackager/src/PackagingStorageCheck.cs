/*
 * Holds the result of checking whether the target storage can take an upload, plus a readable
 * summary of that result.
 */
using System.Text.Json;

namespace MisaVex.CliPackager;

public sealed record PackagingStorageCheck(bool CanUpload, string Code, Guid? StorageConnectionId, string? Provider, string? StorageName, long? AvailableBytes, long EstimatedBytes, string Message, bool ProvisioningRequested = false)
{
    /// <summary>
    /// The storage line is added only when StorageName is set, and the byte line only when
    /// AvailableBytes is set. N0 adds digit grouping.
    /// </summary>
    public string Summary => Message + (StorageName == null ? "" : $"{Environment.NewLine}Storage: {StorageName} ({Provider}); connection {StorageConnectionId}.") + (AvailableBytes == null ? "" : $"{Environment.NewLine}Available: {AvailableBytes:N0} bytes; estimated upload: {EstimatedBytes:N0} bytes.");
}
