/*
 * Holds the server's reply after a customized packaging session opens: the session state, a
 * packaging access token and optional callback links.
 */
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
/// Each property has a fixed JSON name; Session and PackagingAccessToken are declared non-nullable,
/// while the four links may be null or absent.
/// </summary>
public sealed record CustomizedPackagingSessionCreated(
    [property: JsonPropertyName("session")]
    PackagingSession Session,
    [property: JsonPropertyName("packagingAccessToken")]
    string PackagingAccessToken,
    [property: JsonPropertyName("sessionUrl")]
    string? SessionUrl,
    [property: JsonPropertyName("cpixUrl")]
    string? CpixUrl,
    [property: JsonPropertyName("completeUrl")]
    string? CompleteUrl,
    [property: JsonPropertyName("failUrl")]
    string? FailUrl);
