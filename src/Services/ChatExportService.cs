using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SelviVia.Client.Services
{
    /// <summary>
    /// The export: assembles the local store's three partitions with a per-conversation probe of
    /// the server's immutable history, then writes two files — the full JSON data file
    /// and a bundled, self-contained HTML transcript.
    ///
    /// <para>Local-first: <see cref="ChatPersistenceStore.ExportScan"/>
    /// decrypts this browser's own copies; <see cref="IChatExportHistorySource.ScanAsync"/> then supplies
    /// whatever the server still holds that this browser lost, or, when the connection is gone, how much
    /// of the known set it would owe. It does not mutate local state.</para>
    /// </summary>
    public sealed class ChatExportService
    {
        private const string WritingDataFile = "Writing the data file…";
        private const string WritingTranscript = "Writing the readable transcript…";

        private readonly ChatPersistenceStore _store;
        private readonly ILogger _logger;

        public ChatExportService(ChatPersistenceStore store, ILogger<ChatExportService> logger = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _logger = logger ?? NullLogger<ChatExportService>.Instance;
        }

        /// <summary>
        /// Exports everything this browser can read — and, when <paramref name="historySource"/> is given,
        /// everything the server still holds for those conversations that this browser lost.
        /// </summary>
        /// <param name="deviceId">
        /// The requesting device, recorded in the manifest.
        /// </param>
        /// <param name="historySource">
        /// The server's immutable history, for a fuller scan. <see langword="null"/> skips the server
        /// scan instead of failing the export.
        /// </param>
        /// <param name="groups">
        /// Open group threads, for the group transcript. The caller snapshots them, because the export
        /// outlives dialogs and panel switches that would clear that state.
        /// </param>
        public async Task<ChatExportResult> CreateAsync(
            Guid? deviceId = null,
            IChatExportHistorySource historySource = null,
            IReadOnlyList<ChatExportGroupThread> groups = null,
            DateTime? generatedAtUtc = null,
            IProgress<string> progress = null,
            ChatExportPacer pacer = null,
            CancellationToken ct = default)
        {
            // One timestamp is fixed up front and reused for the document and both file names, so
            // they never disagree; callers may pass it to get reproducible output.
            var generated = generatedAtUtc ?? DateTime.UtcNow;
            // A null pacer becomes the no-op pacer, so the builder and writers never need to check
            // for null.
            pacer ??= ChatExportPacer.None;

            progress?.Report("Reading this browser's encrypted message store…");
            var local = await _store.ExportScanAsync(ct).ConfigureAwait(false);

            // With no source (or a failing one) the server contributes nothing and the conversation is
            // still exported from what this browser holds.
            var serverScans = new Dictionary<Guid, ChatExportServerScan>();
            if (historySource is not null)
            {
                var conversationIds = ConversationsToScan(local);
                var index = 0;
                // Conversations are probed in ascending id order, so progress numbering and the
                // order of server calls are the same on every run for the same local store.
                foreach (var conversationId in conversationIds.OrderBy(id => id))
                {
                    ct.ThrowIfCancellationRequested();
                    index++;
                    progress?.Report($"Checking the server's copy of conversation {index} of {conversationIds.Count}…");
                    // Pending-queue ids count as known too, so a message this browser queued but
                    // the server never acknowledged is not reported back as something the server
                    // holds that this browser lost.
                    var knownIds = KnownMessageIds(local, conversationId);
                    try
                    {
                        serverScans[conversationId] = await historySource.ScanAsync(conversationId, knownIds, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogWarning(ex, "Export: server scan threw for conversation {ConversationId}.", conversationId);
                        // A failed probe is recorded as a zero-count scan carrying the error text,
                        // so the conversation still exports from local copies and the reason
                        // reaches the document instead of being lost in the log.
                        serverScans[conversationId] = new ChatExportServerScan(
                            conversationId, ServerRowCount: 0,
                            Recovered: Array.Empty<ChatExportMessage>(),
                            NotRecovered: Array.Empty<ChatExportMessage>(),
                            FailureDetail: "The server's history for this conversation could not be read " +
                                         $"({ex.GetType().Name}: {ex.Message}).");
                    }
                }
            }

            progress?.Report("Assembling the transcript…");
            var document = await ChatExportBuilder.BuildAsync(
                generated, deviceId, local, serverScans, groups, historySource is not null, pacer, ct).ConfigureAwait(false);

            // Both file names share one stamp taken from the generation time, e.g. 2024-03-05
            // 14:07:09 UTC gives "20240305-140709"; the invariant culture keeps the digits and
            // separators fixed whatever the browser's locale.
            var stamp = generated.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

            progress?.Report(WritingDataFile);
            var json = new ChatExportFileBuilder("selvivia-export-" + stamp + ".json", "application/json;charset=utf-8", pacer);
            await ChatExportJsonWriter.WriteAsync(document, json, ct).ConfigureAwait(false);

            progress?.Report(WritingTranscript);
            var html = new ChatExportFileBuilder("selvivia-transcript-" + stamp + ".html", "text/html;charset=utf-8", pacer);
            await ChatExportHtmlWriter.WriteAsync(document, html, progress, ct).ConfigureAwait(false);

            // Complete is called only after both writers have finished, so a cancellation or
            // failure part-way yields no result with half-written files.
            var result = new ChatExportResult(document, json.Complete(), html.Complete());
            _logger.LogInformation(
                "Chat export built: {Exported} message(s) exported, {Missing} not exported, across {Conversations} conversation(s); {JsonBytes} + {HtmlBytes} bytes, {Yields} UI yield(s).",
                document.Summary.MessagesExported,
                document.Summary.MessagesNotExported,
                document.Summary.Conversations,
                result.Json.Length,
                result.Html.Length,
                pacer.Yields);
            return result;
        }

        /// <summary>
        /// Every conversation this browser knows in any form — by transcript, by pending-queue entry, as
        /// an unreadable record, or as a peer thread summary. Keeping the set broad is what lets an
        /// EMPTY 1:1 summary export rather than vanish.
        /// </summary>
        private static HashSet<Guid> ConversationsToScan(ChatPersistenceStore.ExportScan local)
        {
            var ids = new HashSet<Guid>(local.MessagesByConversation.Keys);
            ids.UnionWith(local.PendingByConversation.Keys);
            // Unreadable records without a conversation id cannot be tied to any thread, so they
            // are left out of the probe.
            ids.UnionWith(local.Unreadable.Where(u => u.ConversationId is not null).Select(u => u.ConversationId!.Value));
            foreach (var summary in local.Summaries)
            {
                // A peer thread is keyed on the peer's device id; a group thread's group id is excluded
                // here — exporting group threads is the caller's decision.
                if (summary.PeerDeviceId != Guid.Empty && summary.ConversationId == summary.PeerDeviceId)
                    ids.Add(summary.ConversationId);
            }
            return ids;
        }

        /// <summary>The ids this browser already holds for a conversation — anchors the scan's range.</summary>
        private static IReadOnlySet<Guid> KnownMessageIds(ChatPersistenceStore.ExportScan local, Guid conversationId)
        {
            var ids = new HashSet<Guid>();
            if (local.MessagesByConversation.TryGetValue(conversationId, out var thread))
                foreach (var message in thread)
                    if (message.MessageId is { } id) ids.Add(id);
            if (local.PendingByConversation.TryGetValue(conversationId, out var pending))
                foreach (var message in pending)
                    if (message.MessageId is { } id) ids.Add(id);
            return ids;
        }

        /// <summary>
        /// Snapshots the open group threads for the caller to keep alive across dialogs.
        /// </summary>
        public static IReadOnlyList<ChatExportGroupThread> GroupThreadsFrom(ChatStateService state)
        {
            ArgumentNullException.ThrowIfNull(state);
            return state.Groups
                .Select(g => new ChatExportGroupThread(
                    g.GroupId,
                    string.IsNullOrWhiteSpace(g.Label) ? "Group " + g.GroupId.ToString("D")[..8] : g.Label,
                    g.LastActivityAt,
                    state.GroupMessagesFor(g.GroupId).ToList()))
                .ToList();
        }
    }
}
