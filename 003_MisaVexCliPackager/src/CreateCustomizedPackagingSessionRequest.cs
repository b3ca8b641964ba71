/*
 * Holds the inputs for opening a customized packaging session and packs them into one immutable
 * record.
 */
using System;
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
/// Only ContentTitle is nullable here, and no JSON names are set, so serialized names follow the
/// serializer's options.
/// </summary>
public sealed record CreateCustomizedPackagingSessionRequest(
    Guid SiteId,
    string ContentId,
    string? ContentTitle,
    CustomizedPackagingConfiguration Configuration);
