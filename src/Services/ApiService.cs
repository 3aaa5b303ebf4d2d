/*
 * Immutable records that carry request bodies and responses for the client's server calls, plus a
 * public attachment upload result.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SelviVia.Crypto;

namespace SelviVia.Client.Services;

internal sealed record PrekeyCountResponse(int Count);

internal sealed record UploadPrekeysRequest(
    IReadOnlyList<uint> Ids,
    IReadOnlyList<string> Publics);

internal sealed record MarkReadRequest(Guid ReaderDeviceId);

internal sealed record AddContactBody(Guid ContactUserId);

internal sealed record AttachmentUploadResponse(string Sha256, long Bytes);

/// <summary>
/// Has the same two fields as the internal upload response above, as a public type.
/// </summary>
public sealed record AttachmentUploadResult(string Sha256, long Bytes);
