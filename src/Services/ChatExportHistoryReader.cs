namespace SelviVia.Client.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SelviVia.Core.Dtos;
using SelviVia.Crypto;
using SelviVia.Crypto.Sessions;

/// <summary>
/// Pulls the conversation's full history back from the server and decrypts it against the
/// receive sessions this browser already holds.
/// </summary>
/// <remarks>
/// Messages this browser cannot recover are still reported, each with the reason it is missing.
/// </remarks>
public sealed class ChatExportHistoryReader : IChatExportHistorySource, IDisposable
{
    /// <summary>Server rows per page request.</summary>
    private const int PageLimit = 200;

    /// <summary>Hard cap on round trips, so a pathological server can never produce an unbounded loop.</summary>
    private const int MaxPages = 200;

    /// <summary>
    /// Page requests go through this client. Any failure ends paging but keeps the rows already
    /// fetched.
    /// </summary>
    private readonly ChatRestClient _rest;
    private readonly SignalSessionManager _sessionView;
    private readonly Guid _localDeviceId;
    private readonly ILogger _logger;

    /// <summary>
    /// Takes a decrypt <b>view</b> of <paramref name="liveSessions"/> rather than the live manager,
    /// so that decrypting history for an export does not change the state live chat decrypts with.
    /// </summary>
    public ChatExportHistoryReader(ChatRestClient rest, SignalSessionManager liveSessions, Guid localDeviceId, ILogger? logger = null)
    {
        _rest = rest ?? throw new ArgumentNullException(nameof(rest));
        ArgumentNullException.ThrowIfNull(liveSessions);
        // The view is created once and released in Dispose, so the reader must be disposed after
        // the scan.
        _sessionView = liveSessions.CreateNonMutatingView();
        _localDeviceId = localDeviceId;
        _logger = logger ?? NullLogger.Instance;
    }

    public void Dispose() => _sessionView.Dispose();

    public async Task<ChatExportServerScan> ScanAsync(
        Guid conversationId,
        IReadOnlySet<Guid> alreadyExportedMessageIds,
        CancellationToken ct = default)
    {
        // Passing an empty set is fine; it just means nothing is skipped as already exported.
        ArgumentNullException.ThrowIfNull(alreadyExportedMessageIds);

        // --- 1. Pull the whole conversation down -------------------------------------------
        var (rows, failureDetail) = await FetchAllRowsAsync(conversationId, ct).ConfigureAwait(false);

        // Nothing to work with: either the conversation really is empty, or the server could not be
        // reached at all. The caller distinguishes the two by the failure detail.
        if (rows.Count == 0)
        {
            return new ChatExportServerScan(
                conversationId,
                0,
                Array.Empty<ChatExportMessage>(),
                Array.Empty<ChatExportMessage>(),
                failureDetail);
        }

        var recovered = new List<ChatExportMessage>();
        var notRecovered = new List<ChatExportMessage>();

        // --- 2. Decrypt in sending order -----------------------------------------------------
        foreach (var dto in rows.OrderBy(r => r.SentAt))
        {
            // This is checked before each message, because decryption is asynchronous and may be
            // slow over a long history.
            ct.ThrowIfCancellationRequested();

            // Already in the export from another source; skipping keeps it from being counted twice.
            if (alreadyExportedMessageIds.Contains(dto.Id))
            {
                continue;
            }

            // The sender's own message: it was never encrypted for this device.
            if (_localDeviceId != Guid.Empty && dto.SenderDeviceId == _localDeviceId)
            {
                notRecovered.Add(Missing(
                    dto,
                    ChatExportGapKind.OwnMessagePlaintextLost,
                    "You sent this message. It was encrypted for the recipient's device only — never for yours — and this browser no longer holds a local copy of what you wrote."));
                continue;
            }

            // Only existing sessions are used. A message with a handshake is never processed here,
            // so no one-time key is consumed.
            if (!_sessionView.HasSession(dto.SenderDeviceId))
            {
                notRecovered.Add(Missing(
                    dto,
                    ChatExportGapKind.SessionStateMissing,
                    dto.X3dhInitialMessageJson is null
                        ? "This browser has no session with the sending device, so nothing from it can be decrypted."
                        : "This message carries a session handshake this browser has never accepted. The export does not accept handshakes, because doing so consumes a one-time key and changes live chat state. Open this conversation in chat, then run the export again."));
                continue;
            }

            try
            {
                // The view decrypts without advancing live ratchet state. Decryption order can
                // still matter, which is why rows are sorted by SentAt.
                var plaintext = await _sessionView
                    .DecryptMessageAsync(dto.SenderDeviceId, dto.EncryptedPayload, dto.RatchetHeader, ct)
                    .ConfigureAwait(false);

                recovered.Add(Recovered(dto, plaintext));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any non-cancellation failure only marks this one message; the scan goes on with
                // the next.
                _logger.LogWarning(
                    ex,
                    "Export: message {MessageId} from {SenderDeviceId} could not be decrypted.",
                    dto.Id, dto.SenderDeviceId);

                notRecovered.Add(Missing(
                    dto,
                    ChatExportGapKind.ServerMessageUndecryptable,
                    $"The server still holds this message but this browser can no longer decrypt it ({ex.GetType().Name}). Forward secrecy means the key that could read it is gone."));
            }
        }

        // The total counts every fetched row, including ones skipped as already exported. It can
        // therefore be larger than recovered plus notRecovered.
        return new ChatExportServerScan(
            conversationId,
            rows.Count,
            recovered,
            notRecovered,
            failureDetail);
    }

    /// <summary>
    /// Pages backwards by timestamp, deduplicating by message id, and stops with a failure detail
    /// whenever the server cannot be paged any further safely.
    /// </summary>
    private async Task<(List<ChatMessageDto> Rows, string? Failure)> FetchAllRowsAsync(Guid conversationId, CancellationToken ct)
    {
        // Pages overlap on their boundary timestamp, because before is set to the oldest SentAt
        // seen. Keying by Id lets the repeated rows collapse.
        var byId = new Dictionary<Guid, ChatMessageDto>();
        // Null asks for the newest page. Each later page asks for rows before the oldest timestamp
        // seen so far.
        DateTime? before = null;
        var reachedTheEnd = false;
        var page = 0;

        // At most 200 pages of 200 rows, so 40,000 rows, before stopping with a truncation
        // message.
        while (page < MaxPages)
        {
            ct.ThrowIfCancellationRequested();

            IReadOnlyList<ChatMessageDto> batch;
            try
            {
                batch = await _rest.GetConversationHistoryAsync(conversationId, before: before, limit: PageLimit, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Export: could not fetch server history page {Page} for conversation {ConversationId}.", page, conversationId);
                // A partial result is returned instead of throwing, so whatever was fetched can
                // still be exported next to the explanation.
                return (byId.Values.ToList(),
                    $"The server's history for this conversation could not be read ({ex.GetType().Name}: {ex.Message}). " +
                    (byId.Count == 0 ? "Messages that arrived while this browser was offline may be missing." : $"{byId.Count} message(s) were fetched before the failure; anything older than those is not in this export."));
            }

            // An empty page is the normal end of history and yields no failure detail.
            if (batch.Count == 0)
            {
                reachedTheEnd = true;
                break;
            }

            var newThisPage = 0;
            // MaxValue is the starting point for finding the minimum. batch is non-empty here, so
            // it is always replaced.
            var oldest = DateTime.MaxValue;
            foreach (var row in batch)
            {
                if (byId.TryAdd(row.Id, row))
                {
                    newThisPage++;
                }

                if (row.SentAt < oldest)
                {
                    oldest = row.SentAt;
                }
            }

            // A short page means the server has nothing older left.
            if (batch.Count < PageLimit)
            {
                reachedTheEnd = true;
                break;
            }

            // A full page that yielded nothing new means the server has stopped moving backwards.
            if (newThisPage == 0)
            {
                return (byId.Values.ToList(), $"The server stopped returning older messages after {byId.Count}. Anything older than the oldest message shown here is not in this export.");
            }

            // Every message in the batch shares one timestamp. Lowering `before` to it would drop the
            // rest of that timestamp for good; not lowering it repeats the same page. Say so instead.
            if (batch.All(r => r.SentAt == oldest))
            {
                return (byId.Values.ToList(), $"A full page of {batch.Count} messages share one timestamp ({oldest:yyyy-MM-dd HH:mm:ss} UTC), and the server can only page by timestamp, so older messages could not be requested without risking skipping some. Anything older than that point is not in this export.");
            }

            // Duplicates this creates at the boundary timestamp are absorbed by byId on the next
            // page.
            before = oldest;
            page++;
        }

        // The loop ran out of pages rather than reaching the end of history.
        if (!reachedTheEnd)
        {
            return (byId.Values.ToList(), $"This export stopped after {byId.Count} messages from the server for this conversation. Anything older than the oldest message shown here is not included.");
        }

        // A null failure detail means the whole history was read.
        return (byId.Values.ToList(), null);
    }

    // --- Row mapping ------------------------------------------------------------------------

    private static ChatExportMessage Recovered(ChatMessageDto dto, string plaintext)
    {
        // A file message's text is its caption; a text message's is its body. Anything else is
        // exported as the decrypted plaintext itself.
        var payloadText = plaintext;
        // Only file payloads carry an attachment. Other payload kinds export with none.
        AttachmentDescriptor? historicalAttachment = null;
        var parsed = ChatPayload.Parse(plaintext);
        if (parsed is FilePayload file)
        {
            payloadText = file.Caption;
            historicalAttachment = file.Attachment;
        }
        else if (parsed is TextPayload text)
        {
            payloadText = text.Body;
        }

        return new ChatExportMessage(
            dto.Id,
            dto.ClientMessageId,
            dto.SentAt,
            dto.SenderLabel,
            dto.SenderDeviceId,
            IsOwn: false,
            Status: "Received",
            Text: payloadText,
            Attachment: historicalAttachment is null ? null : ChatExportBuilder.ToExportAttachment(historicalAttachment),
            Source: ChatExportSource.ServerBackfill,
            MissingReason: null,
            MissingDetail: null);
    }

    /// <summary>
    /// Gap rows have no text or attachment. Only own-device messages count as outgoing, because
    /// every other gap came from another sender.
    /// </summary>
    private static ChatExportMessage Missing(ChatMessageDto dto, ChatExportGapKind reason, string detail) =>
        new(
            dto.Id,
            dto.ClientMessageId,
            dto.SentAt,
            dto.SenderLabel,
            dto.SenderDeviceId,
            IsOwn: reason == ChatExportGapKind.OwnMessagePlaintextLost,
            Status: "not-exported",
            Text: null,
            Attachment: null,
            Source: ChatExportSource.NotRecovered,
            MissingReason: reason,
            MissingDetail: detail);
}
