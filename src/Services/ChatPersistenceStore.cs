using System.Text.Json;
using System.Text.Json.Serialization;
using SelviVia.Crypto;
using SelviVia.Crypto.Stores;

namespace SelviVia.Client.Services;

/// <summary>
/// Browser-local encrypted persistence for conversation summaries and message
/// history. Rides on <see cref="WasmStoreBase"/> for kv + crypto plumbing; what
/// this class adds is the per-domain shape (prefixed key families for
/// summaries, confirmed messages and pending outbound messages, all keyed by
/// conversation id) and the sync + async API the shell calls.
///
/// <para><b>Contract — nothing stored here is authoritative; the server is the
/// source of truth.</b> This store holds what the client has already seen, so
/// a reload does NOT wipe the user's chat list / transcript while the backend
/// is still unreachable. Rows are keyed by stable ids, so a later write for the
/// same conversation or message overwrites the older local entry rather than
/// duplicating it.</para>
/// </summary>
public sealed class ChatPersistenceStore : WasmStoreBase
{
    private const string SummaryPrefix = "chat.state.summary.";
    private const string MessagePrefix = "chat.state.msg.";
    private const string PendingPrefix = "chat.state.pending.";
    // Whole domain (all prefixes) — lifecycle ops that iterate the entire
    // domain (export, clear-all) scan this common prefix once.
    private const string AllPrefix = "chat.state.";

    // Enums in the persisted records are written as their names, not numbers.
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = null, // records already use PascalCase property names
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    public ChatPersistenceStore(IBrowserKv kv, ISecretKeyProvider secrets)
        : base(kv, secrets)
    {
    }

    /// <summary>
    /// Loads every persisted conversation summary + its confirmed message list.
    /// Returns a snapshot the shell can apply onto its in-memory state.
    /// <c>Summaries</c> is unordered.
    /// </summary>
    public async Task<HydratedState> LoadAllAsync(CancellationToken ct = default)
    {
        // LoadGate serialises concurrent hydrates, so two callers never interleave scans or race
        // on setting Loaded.
        await LoadGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var summaries = new List<ConversationSummary>();
            var messages = new Dictionary<Guid, List<MessageBubble>>();

            // Only summary and confirmed-message rows are hydrated; pending rows share this prefix
            // but fall through both checks and are ignored here.
            var allKeys = await Kv.ListKeysAsync(AllPrefix).ConfigureAwait(false);
            foreach (var key in allKeys)
            {
                if (key.StartsWith(SummaryPrefix, StringComparison.Ordinal))
                {
                    var s = await ReadSummaryAsync(key, ct).ConfigureAwait(false);
                    if (s is not null)
                    {
                        summaries.Add(s);
                    }
                    continue;
                }

                if (key.StartsWith(MessagePrefix, StringComparison.Ordinal))
                {
                    // Rows whose key has no parsable conversation id come back with a null bubble,
                    // so Guid.Empty never reaches the dictionary as a real conversation.
                    var (convId, bubble) = await ReadMessageAsync(key, ct).ConfigureAwait(false);
                    if (bubble is not null)
                    {
                        if (!messages.TryGetValue(convId, out var list))
                        {
                            list = [];
                            messages[convId] = list;
                        }
                        list.Add(bubble);
                    }
                }
            }

            // Sort each conversation's transcript oldest→newest by SentAt.
            foreach (var list in messages.Values)
            {
                // Ties on SentAt keep no guaranteed order, because List.Sort is unstable, and key
                // enumeration order is not fixed either.
                list.Sort(static (a, b) => a.SentAt.CompareTo(b.SentAt));
            }

            // Loaded is set only after a full scan completes; a cancellation or Kv failure above
            // leaves it unchanged.
            Loaded = true;
            return new HydratedState(summaries, messages.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<MessageBubble>)kv.Value));
        }
        finally
        {
            LoadGate.Release();
        }
    }

    /// <summary>
    /// Raw, per-row scan of every persisted chat-state record — summaries plus
    /// confirmed and pending-outbound messages. Separate from
    /// <see cref="LoadAllAsync"/>: it reads directly and collects per-entry
    /// failures into a report rather than throwing — an export path must keep
    /// going past a bad row, not abort the scan at the first one.
    /// </summary>
    public async Task<ExportScan> ExportScanAsync(CancellationToken ct = default)
    {
        var summaries = new List<ConversationSummary>();
        var messages = new Dictionary<Guid, List<MessageBubble>>();
        var pending = new Dictionary<Guid, List<MessageBubble>>();
        var unreadable = new List<UnreadableRecord>();

        var allKeys = await Kv.ListKeysAsync(AllPrefix).ConfigureAwait(false);
        // Ordinal key order makes the scan and its unreadable report come out in the same order on
        // every run for the same stored data.
        foreach (var key in allKeys.OrderBy(static k => k, StringComparer.Ordinal))
        {
            // Cancellation is checked once per row, so a long scan can stop between rows but never
            // partway through reading one.
            ct.ThrowIfCancellationRequested();

            if (key.StartsWith(SummaryPrefix, StringComparison.Ordinal))
            {
                // "chat.state.summary.<guid>" — the guid is the conversation
                // id itself, no ".<other>" suffix like the message keys.
                var convIdText = key[SummaryPrefix.Length..];
                // A summary key with a malformed id still gets a report row, only with a null
                // ConversationId, so export never loses track of a row just because its key cannot
                // be parsed.
                Guid? summaryConvId = Guid.TryParseExact(convIdText, "D", out var g) ? g : null;
                try
                {
                    var ciphertext = await Kv.GetStringAsync(key).ConfigureAwait(false);
                    var record = ReadRow<ConversationSummary>(ciphertext);
                    if (record is null)
                    {
                        unreadable.Add(new UnreadableRecord(key, summaryConvId, "conversation", "Row was empty."));
                        continue;
                    }
                    summaries.Add(record);
                }
                catch (Exception ex)
                {
                    unreadable.Add(new UnreadableRecord(key, summaryConvId, "conversation", Describe(ex)));
                }
                continue;
            }

            // Pending is checked before the confirmed-message prefix, but the two prefixes do not
            // overlap, so the order only decides which flag is computed.
            var isPending = key.StartsWith(PendingPrefix, StringComparison.Ordinal);
            if (isPending || key.StartsWith(MessagePrefix, StringComparison.Ordinal))
            {
                var prefix = isPending ? PendingPrefix : MessagePrefix;
                var kind = isPending ? "unsent message" : "message";
                // "<prefix><convId>.<clientMessageId-or-messageId>"
                var rest = key[prefix.Length..];
                // Only the first dot is treated as the separator, because the prefix has already
                // been removed and a "D"-format guid contains hyphens but no dots.
                var dotIdx = rest.IndexOf('.');
                Guid? rowConvId = dotIdx >= 0 && Guid.TryParseExact(rest[..dotIdx], "D", out var guid)
                    ? guid
                    : null;
                try
                {
                    var ciphertext = await Kv.GetStringAsync(key).ConfigureAwait(false);
                    var bubble = ReadRow<MessageBubble>(ciphertext);
                    // A row that decrypts fine but whose key lacks a conversation id is still
                    // reported, because it cannot be filed under any conversation.
                    if (bubble is null || rowConvId is null)
                    {
                        unreadable.Add(new UnreadableRecord(key, rowConvId, kind, bubble is null ? "Row was empty." : "Row key carried no conversation id."));
                        continue;
                    }
                    var target = isPending ? pending : messages;
                    if (!target.TryGetValue(rowConvId.Value, out var list))
                    {
                        list = [];
                        target[rowConvId.Value] = list;
                    }
                    list.Add(bubble);
                }
                catch (Exception ex)
                {
                    unreadable.Add(new UnreadableRecord(key, rowConvId, kind, Describe(ex)));
                }
            }
        }

        // Sorting happens after every row is collected, so one bad row never leaves a transcript
        // unsorted.
        foreach (var list in messages.Values) list.Sort(static (a, b) => a.SentAt.CompareTo(b.SentAt));
        foreach (var list in pending.Values) list.Sort(static (a, b) => a.SentAt.CompareTo(b.SentAt));

        return new ExportScan(
            summaries,
            messages.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<MessageBubble>)kv.Value),
            pending.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<MessageBubble>)kv.Value),
            unreadable);
    }

    /// <summary>
    /// Decrypts and JSON-parses a single row via the store's static
    /// <c>JsonOpts</c>. An empty row reads back as <c>null</c>.
    /// </summary>
    private T? ReadRow<T>(string ciphertext)
        where T : class
    {
        // Null and empty are treated alike: there is nothing to decrypt, so this is reported as an
        // empty row rather than a decrypt failure.
        if (string.IsNullOrEmpty(ciphertext))
        {
            return default;
        }
        // Decrypt and parse errors propagate to the caller; the export path turns them into
        // unreadable entries.
        return JsonSerializer.Deserialize<T>(Cipher.DecryptString(ciphertext), JsonOpts);
    }

    private static string Describe(Exception ex)
    {
        // One-line, message-only — never a stack trace.
        var msg = ex.Message.Length > 160 ? ex.Message[..160] + "…" : ex.Message;
        // Only the type name and the first 160 characters of the message are kept. For example, a
        // 300-character message becomes 160 characters plus "…".
        return $"{ex.GetType().Name}: {msg}";
    }

    /// <summary>
    /// Persists (write-through, via a fire-and-forget enqueued write) a single
    /// conversation summary, keyed by its conversation id.
    /// </summary>
    public void SaveSummary(ConversationSummary summary)
    {
        var key = SummaryPrefix + summary.ConversationId.ToString("D");
        var json = JsonSerializer.Serialize(summary, JsonOpts);
        // The ciphertext is produced inside the queued write, not here, so encryption runs when
        // the queue drains. The JSON snapshot is taken now, so later changes to the summary do not
        // leak into this write.
        EnqueueWrite(() => Kv.PutStringAsync(key, Cipher.EncryptString(json)));
    }

    /// <summary>
    /// Persists (write-through, fire-and-forget enqueued) a single
    /// server-confirmed transcript row under
    /// <c>chat.state.msg.&lt;conversationId&gt;.&lt;messageId&gt;</c>. Only
    /// for a row the server has already assigned an id to — a still-pending
    /// outbound attempt goes through <see cref="SavePendingMessage"/> instead,
    /// keyed by its client-generated id. Keyed by the stable message id, so
    /// every arrival path for the same message overwrites the same row rather
    /// than duplicating it.
    /// </summary>
    public void SaveConfirmedMessage(Guid conversationId, MessageBubble bubble)
    {
        // Confirmed rows must be keyed by the server id. Saving one without it would either
        // collide or duplicate the pending row that is keyed by the client id.
        if (bubble.MessageId is null)
        {
            throw new ArgumentException("SaveConfirmedMessage requires a non-null MessageId. Use SavePendingMessage for in-flight outbound.", nameof(bubble));
        }
        var key = MessageKey(conversationId, bubble.MessageId.Value);
        var json = JsonSerializer.Serialize(bubble, JsonOpts);
        EnqueueWrite(() => Kv.PutStringAsync(key, Cipher.EncryptString(json)));
    }

    /// <summary>
    /// Persists a still-pending outbound attempt (no server id yet), keyed by
    /// the client-generated id; <see cref="PromotePendingToConfirmed"/>
    /// converts it to a server-keyed confirmed row once the reply lands.
    /// </summary>
    public void SavePendingMessage(Guid conversationId, MessageBubble bubble)
    {
        if (bubble.ClientMessageId is null)
        {
            throw new ArgumentException("SavePendingMessage requires a non-null ClientMessageId.", nameof(bubble));
        }
        var key = PendingKey(conversationId, bubble.ClientMessageId.Value);
        var json = JsonSerializer.Serialize(bubble, JsonOpts);
        EnqueueWrite(() => Kv.PutStringAsync(key, Cipher.EncryptString(json)));
    }

    /// <summary>
    /// Converts a pending-outbound row (keyed by its client-generated id) into
    /// a server-confirmed row keyed by the server's id: the confirmed row is
    /// enqueued first, then the pending row's removal, so the row stays durable
    /// in at least one keyed state.
    /// </summary>
    public void PromotePendingToConfirmed(Guid oldConversationId, Guid newConversationId, Guid clientMessageId, MessageBubble confirmed)
    {
        // Order matters: the confirmed row is queued ahead of the pending removal, so if the queue
        // stops between the two writes the message survives as a pending row rather than
        // vanishing. Both conversation ids are taken because the message may have been sent into a
        // conversation whose id changed when the server confirmed it.
        SaveConfirmedMessage(newConversationId, confirmed);
        var pendingKey = PendingKey(oldConversationId, clientMessageId);
        EnqueueWrite(() => Kv.RemoveAsync(pendingKey));
    }

    /// <summary>
    /// Forgets every persisted row belonging to one conversation — its summary,
    /// its confirmed transcript rows and its pending rows (the message rows
    /// embed the id in their key, so they enumerate cleanly).
    /// </summary>
    public async Task ForgetConversationAsync(Guid conversationId, CancellationToken ct = default)
    {
        var convId = conversationId.ToString("D");
        var msgPrefix = MessagePrefix + convId + ".";
        var pendingPrefix = PendingPrefix + convId + ".";
        var summaryKey = SummaryPrefix + convId;

        // Snapshot the key list up front, then queue the removals.
        var keys = await Kv.ListKeysAsync(AllPrefix).ConfigureAwait(false);
        foreach (var key in keys)
        {
            // The trailing "." on both message prefixes stops one conversation id from matching a
            // longer key by prefix. Summary keys are matched exactly for the same reason.
            if (key == summaryKey || key.StartsWith(msgPrefix, StringComparison.Ordinal) || key.StartsWith(pendingPrefix, StringComparison.Ordinal))
            {
                // Each iteration captures its own key, since foreach variables are fresh per
                // iteration, so every queued removal targets a different row.
                EnqueueWrite(() => Kv.RemoveAsync(key));
            }
        }
        // Flushing before returning means the rows are really gone once the await completes,
        // unlike the fire-and-forget save methods.
        await FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes every persisted row (summaries + messages) for the whole
    /// domain, so stale browser data doesn't reappear on next load.
    /// </summary>
    public async Task ClearAllAsync(CancellationToken ct = default)
    {
        // The list is taken once before any removal is queued. Rows written after the snapshot but
        // before the flush survive the clear.
        var keys = await Kv.ListKeysAsync(AllPrefix).ConfigureAwait(false);
        foreach (var key in keys)
        {
            EnqueueWrite(() => Kv.RemoveAsync(key));
        }
        await FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the confirmed message rows whose <c>SentAt</c> is older than
    /// <paramref name="cutoffUtc"/> and returns how many were removed.
    /// Pending rows and conversation summaries are NOT evicted here.
    /// </summary>
    public async Task<int> EvictOlderThanAsync(DateTime cutoffUtc, CancellationToken ct = default)
    {
        // Only confirmed-message keys are listed; the PendingPrefix family is a separate prefix
        // and is never touched here.
        var keys = await Kv.ListKeysAsync(MessagePrefix).ConfigureAwait(false);
        var evicted = 0;
        foreach (var key in keys)
        {
            ct.ThrowIfCancellationRequested();
            var ciphertext = await Kv.GetStringAsync(key).ConfigureAwait(false);
            // Empty rows are neither counted nor removed.
            if (string.IsNullOrEmpty(ciphertext))
            {
                continue;
            }

            DateTime sentAt;
            try
            {
                var plaintext = Cipher.DecryptString(ciphertext);
                var bubble = JsonSerializer.Deserialize<MessageBubble>(plaintext, JsonOpts);
                if (bubble is null)
                {
                    continue;
                }
                sentAt = bubble.SentAt;
            }
            catch
            {
                // Corrupt/unreadable row — leave it in place; eviction does
                // not delete rows it cannot read.
                continue;
            }

            // The comparison is strict, so a row sent exactly at the cutoff is kept. SentAt and
            // cutoffUtc are compared as raw ticks, with DateTime.Kind ignored.
            if (sentAt < cutoffUtc)
            {
                EnqueueWrite(() => Kv.RemoveAsync(key));
                // The count reflects queued removals; if the flush below throws, the count is
                // never returned.
                evicted++;
            }
        }
        await FlushAsync(ct).ConfigureAwait(false);
        return evicted;
    }

    private static string MessageKey(Guid conversationId, Guid messageId)
        => $"{MessagePrefix}{conversationId:D}.{messageId:D}";

    private static string PendingKey(Guid conversationId, Guid clientMessageId)
        => $"{PendingPrefix}{conversationId:D}.{clientMessageId:D}";

    private async Task<ConversationSummary?> ReadSummaryAsync(string key, CancellationToken ct)
    {
        var ciphertext = await Kv.GetStringAsync(key).ConfigureAwait(false);
        // An empty row reads as "no summary", the same as a corrupt row, so hydrate treats both
        // alike.
        if (string.IsNullOrEmpty(ciphertext))
        {
            return null;
        }

        try
        {
            var plaintext = Cipher.DecryptString(ciphertext);
            return JsonSerializer.Deserialize<ConversationSummary>(plaintext, JsonOpts);
        }
        catch
        {
            // Corrupt row — skip rather than crash the whole hydrate.
            return null;
        }
    }

    private async Task<(Guid ConvId, MessageBubble? Bubble)> ReadMessageAsync(string key, CancellationToken ct)
    {
        // "chat.state.msg.<convId>.<messageId>" -> convId
        var rest = key[MessagePrefix.Length..];
        var dot = rest.IndexOf('.');
        // A message key without a second segment is malformed. Guid.Empty with a null bubble marks
        // it as skipped, not as a real conversation.
        if (dot < 0)
        {
            return (Guid.Empty, null);
        }

        if (!Guid.TryParseExact(rest[..dot], "D", out var convId))
        {
            return (Guid.Empty, null);
        }

        var ciphertext = await Kv.GetStringAsync(key).ConfigureAwait(false);
        if (string.IsNullOrEmpty(ciphertext))
        {
            return (convId, null);
        }

        try
        {
            var plaintext = Cipher.DecryptString(ciphertext);
            var bubble = JsonSerializer.Deserialize<MessageBubble>(plaintext, JsonOpts);
            return (convId, bubble);
        }
        catch
        {
            // The conversation id is still returned so the caller can tell which conversation the
            // bad row belonged to, though hydrate drops it either way.
            return (convId, null);
        }
    }

    /// <summary>
    /// The result of a one-shot local hydrate: previously persisted
    /// conversation summaries plus each one's (already SentAt-sorted)
    /// message list.
    /// </summary>
    public sealed record HydratedState(
        IReadOnlyList<ConversationSummary> Summaries,
        IReadOnlyDictionary<Guid, IReadOnlyList<MessageBubble>> MessagesByConversation);

    /// <summary>
    /// One persisted row that could not be read back — undecryptable,
    /// unparseable, empty, or keyed without a conversation id.
    /// <c>ConversationId</c> is recovered from either key shape (summary: the
    /// guid IS the conversation id; message/pending:
    /// "…msg./…pending.&lt;convId&gt;.&lt;msgId&gt;").
    /// </summary>
    public sealed record UnreadableRecord(
        string Key,
        Guid? ConversationId,
        string Kind,
        string? Detail);

    /// <summary>
    /// Result of <see cref="ExportScanAsync"/>. Messages here are LOCAL
    /// PERSISTED copies — a message this device never persisted is simply
    /// absent from <c>MessagesByConversation</c>.
    /// </summary>
    public sealed record ExportScan(
        IReadOnlyList<ConversationSummary> Summaries,
        IReadOnlyDictionary<Guid, IReadOnlyList<MessageBubble>> MessagesByConversation,
        IReadOnlyDictionary<Guid, IReadOnlyList<MessageBubble>> PendingByConversation,
        IReadOnlyList<UnreadableRecord> Unreadable);
}
