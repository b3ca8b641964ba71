/*
 * Describes a packaging session's state as read from JSON, and always gives callers a non-empty
 * output list by turning a session without listed outputs into one default output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Amazon;
using Amazon.S3;
using MisaVex.ContentPackager.Core.Packaging;

namespace MisaVex.CliPackager;

#pragma warning disable CS8618, CS0649
#nullable enable

/// <summary>
/// Parameters after TokenExpiresAt are optional; PackagingMode defaults to "guided" and the rest
/// default to null.
/// </summary>
public sealed record PackagingSession(
    [property: JsonPropertyName("id")]
    Guid Id,
    [property: JsonPropertyName("contentId")]
    string? ContentId,
    [property: JsonPropertyName("contentTitle")]
    string? ContentTitle,
    [property: JsonPropertyName("packagingFormat")]
    string? PackagingFormat,
    [property: JsonPropertyName("encryptionScheme")]
    string? EncryptionScheme,
    [property: JsonPropertyName("drmSystems")]
    string[]? DrmSystems,
    [property: JsonPropertyName("trackTypes")]
    string[]? TrackTypes,
    [property: JsonPropertyName("keys")]
    PackagingKey[]? Keys,
    [property: JsonPropertyName("status")]
    string? Status,
    [property: JsonPropertyName("tokenExpiresAt")]
    DateTimeOffset TokenExpiresAt,
    [property: JsonPropertyName("errorCode")]
    string? ErrorCode = null,
    [property: JsonPropertyName("errorMessage")]
    string? ErrorMessage = null,
    [property: JsonPropertyName("packageOutputId")]
    Guid? PackageOutputId = null,
    [property: JsonPropertyName("encodingConfiguration")]
    PackagingEncodingConfiguration? EncodingConfiguration = null,
    [property: JsonPropertyName("packageOutputs")]
    PackagingOutput[]? PackageOutputs = null,
    [property: JsonPropertyName("packagingMode")]
    string? PackagingMode = "guided",
    [property: JsonPropertyName("customizedConfiguration")]
    CustomizedPackagingConfiguration? CustomizedConfiguration = null)
{
    /// <summary>
    /// Returns PackageOutputs when it has at least one entry; if it is null or empty, a single
    /// output is built from the session's own fields. That output uses PackageOutputId or
    /// Guid.Empty, TrackTypes twice, "." and Keys. The last argument is true only when TrackTypes
    /// has an ordinal, case-sensitive match for "audio": ["video","audio"] gives true, while
    /// ["Audio"] or null gives false. A fresh list is built on every read.
    /// </summary>
    public IReadOnlyList<PackagingOutput> EffectiveOutputs => PackageOutputs is { Length: > 0 }
        ? PackageOutputs
    :
    [
        new PackagingOutput(
            PackageOutputId ?? Guid.Empty,
            Guid.Empty,
            string.Empty,
            PackagingFormat,
            EncryptionScheme,
            DrmSystems,
            TrackTypes,
            TrackTypes,
            ".",
            Keys,
            (TrackTypes ?? []).Contains("audio", StringComparer.Ordinal))
    ];
}
