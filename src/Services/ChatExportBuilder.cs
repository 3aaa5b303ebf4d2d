/*
 * Builds one chat export document from a scan of this browser's local store, optional
 * per-conversation server scan results and group threads held in memory. BuildAsync gathers every
 * conversation id any source mentions, builds each direct conversation with BuildDirect and each
 * group with BuildGroup, then sorts them and totals their counts and gaps into a summary. Within a
 * conversation, messages that are missing, unreadable records and attachments without content each
 * become gap entries. Gaps that belong to the whole export come from BuildExportLevelGaps.
 * DescribeGap supplies the shared wording for every gap kind.
 */
using SelviVia.Crypto;

namespace SelviVia.Client.Services;

/// <summary>
/// Assembles a <see cref="ChatExportDocument"/> from whatever this browser could actually
/// get at — the encrypted local store, the relayed threads, and the conversation rows the
/// server chose to answer with.
///
/// No I/O and no platform access happen here: the caller does all of that. Everything
/// here is deterministic for a given input set.
/// </summary>
public static class ChatExportBuilder
{
    /// <summary>
    /// <paramref name="serverScans"/> maps conversation id to the scan of that
    /// conversation's server-held indexes (<see cref="ChatExportServerScan"/>).
    /// <paramref name="serverScanAttempted"/> is <c>false</c> when the server could not be
    /// reached at all, which is recorded as its own gap rather than inferred from an empty
    /// dictionary (an empty dictionary is also a perfectly valid successful answer).
    /// </summary>
    public static async Task<ChatExportDocument> BuildAsync(
        DateTime generatedAtUtc,
        Guid? deviceId,
        ChatPersistenceStore.ExportScan local,
        IReadOnlyDictionary<Guid, ChatExportServerScan>? serverScans = null,
        IReadOnlyList<ChatExportGroupThread>? groups = null,
        bool serverScanAttempted = false,
        ChatExportPacer? pacer = null,
        CancellationToken ct = default)
    {
        // Only the local scan is required; the other inputs fall back to empty values so later
        // steps need no null checks.
        ArgumentNullException.ThrowIfNull(local);
        // A null map here is only an empty answer; whether the server was reached at all comes
        // solely from serverScanAttempted.
        serverScans ??= new Dictionary<Guid, ChatExportServerScan>();
        groups ??= Array.Empty<ChatExportGroupThread>();
        pacer ??= ChatExportPacer.None;

        // If the scan holds more than one summary for the same conversation, the first is kept;
        // ToDictionary would throw on the duplicate key otherwise.
        var summariesById = local.Summaries
            .GroupBy(s => s.ConversationId)
            .ToDictionary(g => g.Key, g => g.First());
        // Records with no conversation id are left out here and reported by BuildExportLevelGaps
        // as export-wide gaps. The cast lets the grouped lists be passed straight to BuildDirect.
        var unreadableByConversation = local.Unreadable
            .Where(u => u.ConversationId is not null)
            .GroupBy(u => u.ConversationId!.Value)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ChatPersistenceStore.UnreadableRecord>)g.ToList());

        // The union gives a conversation an entry if any source mentions it, so one known only
        // from a server scan or an unreadable record still appears, labelled by ShortLabel. The
        // set's enumeration order does not matter, because the list is re-sorted afterwards.
        var conversationIds = new HashSet<Guid>(summariesById.Keys);
        conversationIds.UnionWith(local.MessagesByConversation.Keys);
        conversationIds.UnionWith(local.PendingByConversation.Keys);
        conversationIds.UnionWith(serverScans.Keys);
        conversationIds.UnionWith(unreadableByConversation.Keys);

        var conversations = new List<ChatExportConversation>();
        foreach (var id in conversationIds)
        {
            // Yield to the page once per conversation so a large export does not block it.
            await pacer.TickAsync(ct).ConfigureAwait(false);
            // A missed lookup leaves null, which BuildDirect accepts for both the summary and the
            // server scan.
            summariesById.TryGetValue(id, out var conversationSummary);
            serverScans.TryGetValue(id, out var serverScan);
            unreadableByConversation.TryGetValue(id, out var unreadable);
            conversations.Add(BuildDirect(
                id,
                conversationSummary,
                local.MessagesByConversation.TryGetValue(id, out var confirmed) ? confirmed : Array.Empty<MessageBubble>(),
                local.PendingByConversation.TryGetValue(id, out var pending) ? pending : Array.Empty<MessageBubble>(),
                serverScan,
                unreadable ?? Array.Empty<ChatPersistenceStore.UnreadableRecord>()));
        }

        // Group threads are added as given, with no check against direct conversation ids or
        // against each other.
        foreach (var group in groups)
        {
            // Groups tick the pacer too, so each group costs one yield just like each direct
            // conversation.
            await pacer.TickAsync(ct).ConfigureAwait(false);
            conversations.Add(BuildGroup(group));
        }

        // Newest activity first; a conversation with no activity time maps to DateTime.MinValue
        // and sorts last. Ties are ordered by label ignoring case, so "alice" and "Bob" at the
        // same time come out in that order.
        conversations = conversations
            .OrderByDescending(c => c.LastActivityAtUtc ?? DateTime.MinValue)
            .ThenBy(c => c.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Computed before the summary because its gaps count both towards completeness and in the
        // per-kind tally.
        var exportGaps = BuildExportLevelGaps(local, groups, serverScanAttempted);
        // The affected-conversation count looks only at per-conversation data, so export-level
        // gaps never make a conversation count as affected. IsComplete is true only when no gap,
        // export-wide or per conversation, has IsKnownLimit false; BuildExportLevelGaps always
        // adds at least two gaps, so their flags always take part.
        var summary = new ChatExportSummary(
            conversations.Count,
            conversations.Count(c => c.MessagesNotExported > 0 || c.Gaps.Count > 0),
            conversations.Sum(c => c.MessagesExported),
            conversations.Sum(c => c.MessagesNotExported),
            conversations.Sum(c => c.AttachmentsNotExported),
            IsComplete: !exportGaps.Concat(conversations.SelectMany(c => c.Gaps)).Any(g => !g.IsKnownLimit),
            GapsByKind: Tally(exportGaps.Concat(conversations.SelectMany(c => c.Gaps)).ToList()));

        // The source-stack text is fixed; nothing in the inputs changes it.
        return new ChatExportDocument(
            ChatExportDocument.FormatName,
            ChatExportDocument.CurrentFormatVersion,
            generatedAtUtc,
            SourceStack: "SelviVia legacy stack (C# server + Blazor WASM module)",
            deviceId,
            conversations,
            exportGaps,
            summary);
    }

    /// <summary>
    /// Messages are merged in a fixed order: confirmed local bubbles, pending ones, then
    /// server-recovered and server-not-recovered entries, then unreadable placeholders. seenIds is
    /// shared by the confirmed and server passes, so the first copy of a message id wins and a
    /// local copy takes precedence over the server's. Entries without a MessageId are never
    /// de-duplicated.
    /// </summary>
    private static ChatExportConversation BuildDirect(
        Guid conversationId,
        ConversationSummary? summary,
        IReadOnlyList<MessageBubble> confirmed,
        IReadOnlyList<MessageBubble> pending,
        ChatExportServerScan? serverScan,
        IReadOnlyList<ChatPersistenceStore.UnreadableRecord> unreadable)
    {
        // An empty peer label falls back just like a missing summary does.
        var label = summary?.PeerLabel is { Length: > 0 } peer ? peer : ShortLabel(conversationId);

        var messages = new List<ChatExportMessage>();
        var seenIds = new HashSet<Guid>();

        foreach (var bubble in confirmed)
        {
            // A second confirmed bubble with an id already seen is dropped, keeping the first.
            if (bubble.MessageId is { } id && !seenIds.Add(id))
            {
                continue;
            }

            messages.Add(FromBubble(bubble, ChatExportSource.LocalStore));
        }

        foreach (var bubble in pending)
        {
            // A pending bubble whose client id is already among the exported messages is
            // a resend of the same send, not an unsent draft; exporting it twice would
            // double-count a message that delivered.
            if (bubble.ClientMessageId is { } cid && messages.Any(m => m.ClientMessageId == cid))
            {
                // The match runs against every message gathered so far, so a second pending bubble
                // with the same client id as an earlier pending one is also skipped. Pending
                // bubbles do not add to seenIds.
                continue;
            }

            messages.Add(FromBubble(bubble, ChatExportSource.LocalStoreUnsent));
        }

        if (serverScan is not null)
        {
            // A recovered message whose id is already present from local confirmed bubbles or an
            // earlier recovered entry is skipped, so the local copy stays.
            foreach (var recovered in serverScan.Recovered)
            {
                if (recovered.MessageId is { } id && !seenIds.Add(id))
                {
                    continue;
                }

                messages.Add(recovered);
            }

            // A message already exported locally or recovered is not reported again as not
            // recovered.
            foreach (var missing in serverScan.NotRecovered)
            {
                if (missing.MessageId is { } id && !seenIds.Add(id))
                {
                    continue;
                }

                messages.Add(missing);
            }
        }

        var localConversationGaps = new List<ChatPersistenceStore.UnreadableRecord>();
        foreach (var row in unreadable)
        {
            // Only an exact, case-sensitive kind of "conversation" is treated as the
            // conversation's own index record; every other kind becomes a placeholder message.
            if (string.Equals(row.Kind, "conversation", StringComparison.Ordinal))
            {
                localConversationGaps.Add(row);
                continue;
            }

            // The placeholder has no time or id, so after ordering it sorts to the end of the
            // conversation.
            messages.Add(new ChatExportMessage(
                MessageId: null,
                ClientMessageId: null,
                SentAtUtc: null,
                SenderLabel: "unknown",
                SenderDeviceId: null,
                IsOwn: false,
                Status: "unreadable",
                Text: null,
                Attachment: null,
                Source: ChatExportSource.LocalStoreUnreadable,
                MissingReason: ChatExportGapKind.LocalRecordUnreadable,
                MissingDetail: $"Local {row.Kind} record could not be read ({row.Detail})."));
        }

        // Re-sorted once they've all been gathered, so messages from every source
        // appear in one order regardless of where they came from.
        messages = Order(messages);

        // Gap order: unreadable index records, then missing messages in message order, then
        // attachments without content, then the server failure if any.
        var gaps = new List<ChatExportGap>();
        gaps.AddRange(localConversationGaps.Select(row => new ChatExportGap(
            ChatExportGapKind.LocalRecordUnreadable,
            DescribeGap(ChatExportGapKind.LocalRecordUnreadable),
            conversationId,
            label,
            MessageId: null,
            SentAtUtc: null,
            SenderLabel: null,
            Detail: $"This conversation's index record ('{row.Key}') could not be read ({row.Detail}), " +
                "so its name and last-activity time are unknown. Any messages under it are still below."))
        );

        // Relies on MissingReason being set whenever IsMissing is true; the .Value access throws
        // otherwise.
        gaps.AddRange(messages.Where(m => m.IsMissing).Select(m => new ChatExportGap(
            m.MissingReason!.Value,
            DescribeGap(m.MissingReason.Value),
            conversationId,
            label,
            m.MessageId,
            m.SentAtUtc,
            m.SenderLabel,
            m.MissingDetail)));

        // A message can yield both a missing-message gap and an attachment gap.
        gaps.AddRange(messages.Where(m => m.Attachment is { ContentIncluded: false }).Select(m => new ChatExportGap(
            ChatExportGapKind.AttachmentContentNotExported,
            DescribeGap(ChatExportGapKind.AttachmentContentNotExported),
            conversationId,
            label,
            m.MessageId,
            m.SentAtUtc,
            m.SenderLabel,
            $"\"{m.Attachment!.FileName}\" ({m.Attachment.SizeBytes} bytes) is stored on the server, not in this browser.")));

        // A null or empty failure detail adds no gap; a scan that ran but left messages
        // unrecovered is already covered by the per-message gaps above.
        if (serverScan?.FailureDetail is { Length: > 0 } failure)
        {
            gaps.Add(new ChatExportGap(
                ChatExportGapKind.ServerHistoryUnavailable,
                DescribeGap(ChatExportGapKind.ServerHistoryUnavailable),
                conversationId,
                label,
                MessageId: null,
                SentAtUtc: null,
                SenderLabel: null,
                Detail: failure));
        }

        // Without a summary time, last activity falls back to the last timed message in the sorted
        // list, which is the latest one, since untimed messages sort after all timed ones.
        return new ChatExportConversation(
            ChatExportConversationKind.Direct,
            conversationId,
            label,
            summary?.PeerDeviceId,
            summary?.PeerUserId,
            summary?.LastActivityAt ?? messages.LastOrDefault(m => m.SentAtUtc is not null)?.SentAtUtc,
            messages,
            gaps,
            MessagesExported: messages.Count(m => !m.IsMissing),
            MessagesNotExported: messages.Count(m => m.IsMissing),
            AttachmentsNotExported: messages.Count(m => m.Attachment is { ContentIncluded: false }));
    }

    /// <summary>
    /// Group messages are taken as held in memory: no de-duplication and no pending or server
    /// merge. The only gaps built here are attachment gaps; the ordering puts messages without an
    /// id before others that share a timestamp, since a null id compares as an empty string.
    /// </summary>
    private static ChatExportConversation BuildGroup(ChatExportGroupThread group)
    {
        var messages = Order(group.Messages.Select(b => FromBubble(b, ChatExportSource.InMemory)).ToList());
        var gaps = new List<ChatExportGap>(
            messages.Where(m => m.Attachment is { ContentIncluded: false })
                .Select(m => new ChatExportGap(
                    ChatExportGapKind.AttachmentContentNotExported,
                    DescribeGap(ChatExportGapKind.AttachmentContentNotExported),
                    group.GroupId,
                    group.Label,
                    m.MessageId,
                    m.SentAtUtc,
                    m.SenderLabel,
                    $"\"{m.Attachment!.FileName}\" ({m.Attachment.SizeBytes} bytes) is stored on the server, not in this browser.")));

        return new ChatExportConversation(
            ChatExportConversationKind.Group,
            group.GroupId,
            group.Label,
            PeerDeviceId: null,
            PeerUserId: null,
            LastActivityAtUtc: group.LastActivityAtUtc ?? messages.LastOrDefault(m => m.SentAtUtc is not null)?.SentAtUtc,
            Messages: messages,
            Gaps: gaps,
            MessagesExported: messages.Count(m => !m.IsMissing),
            MessagesNotExported: messages.Count(m => m.IsMissing),
            AttachmentsNotExported: messages.Count(m => m.Attachment is { ContentIncluded: false }));
    }

    /// <summary>
    /// Omissions that belong to the export as a whole rather than to any one conversation:
    /// things this module structurally cannot reach regardless of what is on disk.
    /// </summary>
    private static List<ChatExportGap> BuildExportLevelGaps(
        ChatPersistenceStore.ExportScan local,
        IReadOnlyList<ChatExportGroupThread> groups,
        bool serverScanAttempted)
    {
        // This gap is added to every export, whatever the inputs.
        var gaps = new List<ChatExportGap>
        {
            new(
                ChatExportGapKind.ConversationsNotEnumerable,
                DescribeGap(ChatExportGapKind.ConversationsNotEnumerable),
                ConversationId: null,
                ConversationLabel: null,
                MessageId: null,
                SentAtUtc: null,
                SenderLabel: null,
                Detail:
                    "SelviVia has no server endpoint that lists a user's conversations — by design, " +
                    "so the server cannot enumerate who talks to whom. This export therefore covers " +
                    "exactly the conversations this browser knows about. History belonging to another " +
                    "browser or device is not in this file."),
        };

        // Added only when no server scan was attempted; a failed scan for one conversation is
        // reported in BuildDirect instead.
        if (!serverScanAttempted)
        {
            gaps.Add(new ChatExportGap(
                ChatExportGapKind.ServerHistoryUnavailable,
                DescribeGap(ChatExportGapKind.ServerHistoryUnavailable),
                ConversationId: null,
                ConversationLabel: null,
                MessageId: null,
                SentAtUtc: null,
                SenderLabel: null,
                Detail:
                    "The server's copy of history was not scanned during this export, so messages that " +
                    "arrived while this browser was offline are not included."));
        }

        // Always added. Count is at least 1, so the tally lists this kind even when no group was
        // in memory; with 3 groups it counts 3.
        gaps.Add(new ChatExportGap(
            ChatExportGapKind.GroupHistoryNotPersisted,
            DescribeGap(ChatExportGapKind.GroupHistoryNotPersisted),
            ConversationId: null,
            ConversationLabel: null,
            MessageId: null,
            SentAtUtc: null,
            SenderLabel: null,
            Detail:
                "Group threads are never written to this browser's encrypted store, and there is no " +
                "server backfill for them. Only what the page had in memory when the export ran is " +
                $"included — {(groups.Count > 0 ? $"{groups.Count} group thread(s) here." : "this export ran with none in memory, so no group history is in this file at all. Open a group in chat and export again from that page if you need it.")}",
            Count: Math.Max(groups.Count, 1)));

        // These are the records skipped when grouping unreadable rows by conversation at the start
        // of BuildAsync.
        foreach (var row in local.Unreadable.Where(u => u.ConversationId is null))
        {
            gaps.Add(new ChatExportGap(
                ChatExportGapKind.LocalRecordUnreadable,
                DescribeGap(ChatExportGapKind.LocalRecordUnreadable),
                ConversationId: null,
                ConversationLabel: null,
                MessageId: null,
                SentAtUtc: null,
                SenderLabel: null,
                Detail: $"Local record '{row.Key}' could not be read ({row.Detail})."));
        }

        return gaps;
    }

    /// <summary>
    /// Maps one bubble to an export message, keeping its ids, time, sender and status and tagging
    /// it with the given source.
    /// </summary>
    private static ChatExportMessage FromBubble(MessageBubble bubble, ChatExportSource source)
    {
        // Use the bubble's own attachment descriptor when it has one; otherwise parse
        // the content for an inline file payload.
        var content = bubble.Plaintext;
        var attachment = bubble.Attachment;
        // The text is parsed only when the bubble has no attachment descriptor of its own. When it
        // holds a file payload, the caption replaces the text, so the raw payload is not exported
        // as message text.
        if (attachment is null && content is not null && ChatPayload.Parse(content) is FilePayload file)
        {
            attachment = file.Attachment;
            content = file.Caption;
        }

        return new ChatExportMessage(
            MessageId: bubble.MessageId,
            bubble.ClientMessageId,
            SentAtUtc: bubble.SentAt,
            SenderLabel: bubble.SenderLabel,
            SenderDeviceId: bubble.SenderDeviceId,
            IsOwn: bubble.IsOwn,
            Status: bubble.Status.ToString(),
            Text: content,
            attachment is null ? null : ToExportAttachment(attachment),
            source);
    }

    /// <summary>
    /// ContentIncluded is always false here, so every attachment built from a bubble later produces
    /// an AttachmentContentNotExported gap.
    /// </summary>
    public static ChatExportAttachment ToExportAttachment(AttachmentDescriptor descriptor) =>
        new(descriptor.FileName, descriptor.MimeType, descriptor.SizeBytes, descriptor.Sha256, ContentIncluded: false);

    /// <summary>
    /// Oldest first by sent time, messages without a time last, then the message id as a
    /// stable ordinal tiebreak for everything that shares a timestamp.
    /// </summary>
    private static List<ChatExportMessage> Order(List<ChatExportMessage> messages) =>
        [.. messages.OrderBy(m => m.SentAtUtc ?? DateTime.MaxValue)
            .ThenBy(m => m.MessageId?.ToString() ?? string.Empty, StringComparer.Ordinal)];

    /// <summary>
    /// Sums each gap's Count per kind rather than counting gap entries, and orders the result by
    /// the kind's enum value.
    /// </summary>
    private static List<ChatExportGapTally> Tally(IReadOnlyList<ChatExportGap> gaps) =>
    [.. gaps.GroupBy(g => g.Kind)
            .Select(g => new ChatExportGapTally(g.Key, DescribeGap(g.Key), g.Sum(x => x.Count)))
            .OrderBy(t => t.Kind)];

    /// <summary>
    /// Kinds without a case here fall through to a generic description instead of throwing.
    /// </summary>
    public static string DescribeGap(ChatExportGapKind kind) => kind switch
    {
        ChatExportGapKind.LocalRecordUnreadable =>
            "Records stored in this browser that could not be decrypted or read.",
        ChatExportGapKind.ServerMessageUndecryptable =>
            "Messages the server still holds that this browser can no longer decrypt — the ratchet " +
            "state for them is gone.",
        ChatExportGapKind.SessionStateMissing =>
            "Messages from a device this browser has no session with, so nothing from it can be decrypted.",
        ChatExportGapKind.OwnMessagePlaintextLost =>
            "Messages you sent: they were encrypted for the recipient only, never for you, and no " +
            "local copy survived.",
        ChatExportGapKind.AttachmentContentNotExported =>
            "Attachment files: only their names, sizes and types are in this export — the encrypted " +
            "file itself lives on the server.",
        ChatExportGapKind.ServerHistoryUnavailable =>
            "Server-held history that could not be read during this export.",
        ChatExportGapKind.GroupHistoryNotPersisted =>
            "Group threads are held in memory only — nothing older than this browsing session " +
            "exists locally to export.",
        ChatExportGapKind.ConversationsNotEnumerable =>
            "Conversations this browser does not know about cannot be discovered — the server has " +
            "no endpoint that lists them.",
        _ => "Unclassified omission.",
    };

    /// <summary>
    /// Takes the first eight characters of the hyphenated form, e.g.
    /// 3f2504e0-4f89-11d3-9a0c-0305e82c3301 gives "Conversation 3f2504e0".
    /// </summary>
    private static string ShortLabel(Guid id) => "Conversation " + id.ToString("D")[..8];
}
