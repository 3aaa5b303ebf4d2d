using Microsoft.Extensions.Logging;
using SelviVia.Core.Dtos;
using SelviVia.Crypto;

namespace SelviVia.Client.Services;

/// <summary>
/// Process-singleton chat state holder. Subscribes to the chat hub
/// connection's frame events, drives conversation history load via REST,
/// and exposes Blazor-friendly views of conversations + messages.
/// </summary>
/// <remarks>
/// <para>
/// <strong>Persistence.</strong> When a <see cref="ChatPersistenceStore"/> is
/// configured, conversation summaries and messages are written through to it
/// and restored by <see cref="HydrateAsync"/>. Without one, state is
/// in-memory only and is rebuilt from the history endpoint on
/// <see cref="SelectAsync"/>.
/// </para>
/// <para>
/// <strong>Model.</strong> Peer identity is DeviceId, not UserId. The client
/// tracks <b>conversations</b> — one logical 1:1 thread per peer device. A
/// locally created conversation is keyed by <c>PeerDeviceId</c> until the
/// server's conversation id arrives with the first echo or inbound message.
/// </para>
/// <para>
/// <strong>Optimistic sends.</strong> <see cref="AppendOptimistic"/> adds a
/// <see cref="MessageStatus.Sending"/> bubble before the send round-trips so
/// the UI is responsive. On failure the caller marks the bubble
/// <see cref="MessageStatus.Failed"/> via <see cref="MarkSendFailed"/>. The
/// server's local echo carries the canonical <c>messageId</c>, which the
/// per-<c>clientMessageId</c> matcher uses to promote the bubble to
/// <see cref="MessageStatus.Delivered"/>.
/// </para>
/// </remarks>
public sealed partial class ChatStateService
{
    private readonly ChatHubConnection? _hub;
    private readonly ChatRestClient? _rest;
    private readonly IChatLocalDevice? _localDevice;
    private readonly ChatPersistenceStore? _store;
    private readonly ChatPersistenceOptions? _persistenceOptions;
    private readonly ChatPersistenceSettingsStore? _settingsStore;
    private readonly ILogger<ChatStateService> _logger;
    private bool _hydrated;

    // keyed by conversation_id (server-shared identity)
    private readonly Dictionary<Guid, ConversationSummary> _byConversation = new();
    private readonly Dictionary<Guid, List<MessageBubble>> _messagesByConversation = new();

    // keyed by the client_message_id of an optimistic send, used to match
    // the local echo back to the optimistic bubble and to find the
    // conversation a failed or retried send belongs to. An entry is removed
    // when the matching local echo arrives.
    private readonly Dictionary<Guid, Guid> _pendingByClientId = new();

    // tracks which inbound message ids we've already sent a read-receipt for
    // so a history backfill (SelectAsync) doesn't fire duplicate calls for
    // messages we've already told the server about. Process-lifetime — any
    // page reload re-sends, which is idempotent on the server side.
    private readonly HashSet<Guid> _readReceiptsSent = new();

    // User-group thread state, parallel to 1:1. Keyed by group_id directly.
    private readonly Dictionary<Guid, GroupConversationSummary> _byGroup = new();
    private readonly Dictionary<Guid, List<MessageBubble>> _messagesByGroup = new();
    private readonly Dictionary<Guid, Guid> _pendingGroupByClientId = new();

    // Ephemeral typing-indicator state.
    private readonly HashSet<Guid> _activelyTypingPeers = new();
    private readonly Dictionary<Guid, CancellationTokenSource> _peerTypingExpiry = new();
    private readonly Dictionary<Guid, OutboundTypingState> _outboundTyping = new();

    public ChatStateService(
        ChatHubConnection? hub = null,
        ChatRestClient? rest = null,
        IChatLocalDevice? localDevice = null,
        ChatPersistenceStore? store = null,
        ChatPersistenceOptions? persistenceOptions = null,
        ChatPersistenceSettingsStore? settingsStore = null,
        ILogger<ChatStateService>? logger = null)
    {
        _hub = hub;
        _rest = rest;
        _localDevice = localDevice;
        _store = store;
        _persistenceOptions = persistenceOptions;
        _settingsStore = settingsStore;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<ChatStateService>.Instance;
    }

    /// <summary>
    /// Effective <see cref="TimeSpan"/> for the read-time window. Resolved
    /// in priority order: the explicit settings choice → host configuration
    /// (<c>MaxMessageAge</c> on the persistence options) → null. A settings
    /// choice of zero or no days means no limit.
    /// </summary>
    private async Task<TimeSpan?> ResolveEffectiveMaxMessageAgeAsync(CancellationToken ct)
    {
        if (_settingsStore is not null)
        {
            try
            {
                var (hasChoice, days) = await _settingsStore.TryGetExplicitChoiceAsync(ct).ConfigureAwait(false);
                if (hasChoice)
                {
                    // An explicit choice of null or a non-positive day count means no limit. It
                    // does not fall through to host configuration.
                    return days is null or <= 0
                        ? (TimeSpan?)null
                        : TimeSpan.FromDays(days.Value);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Reading chat persistence settings failed; falling back to host configuration.");
            }
        }

        var configured = _persistenceOptions?.MaxMessageAge;
        // Zero or negative configured ages are treated as no limit.
        return configured is { } age && age > TimeSpan.Zero ? age : null;
    }

    /// <summary>
    /// Load conversation summaries and messages from the configured
    /// <see cref="ChatPersistenceStore"/> and apply the effective
    /// <c>MaxMessageAge</c> eviction at the read boundary. Idempotent —
    /// the inner <see cref="_hydrated"/> sentinel short-circuits subsequent
    /// calls. No network I/O. No-op when no store is configured.
    /// </summary>
    /// <remarks>
    /// Eviction runs first, then hydration. If eviction throws, hydration
    /// still proceeds with whatever is left in the store.
    /// </remarks>
    public async Task HydrateAsync(CancellationToken ct = default)
    {
        // With no store, the service is still marked hydrated so later calls stay no-ops. Only a
        // first call with a store does any work.
        if (_hydrated || _store is null)
        {
            _hydrated = true;
            return;
        }

        var maxAge = await ResolveEffectiveMaxMessageAgeAsync(ct).ConfigureAwait(false);
        // Eviction is skipped entirely when no age limit applies.
        if (maxAge is { } age && age > TimeSpan.Zero)
        {
            try
            {
                var cutoff = DateTime.UtcNow - age;
                var removed = await _store.EvictOlderThanAsync(cutoff, ct).ConfigureAwait(false);
                if (removed > 0)
                {
                    _logger.LogInformation(
                        "Chat persistence eviction: dropped {Count} message row(s) older than {MaxAge}.",
                        removed,
                        age);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Chat persistence eviction failed; continuing with full hydration.");
            }
        }

        try
        {
            var hydrated = await _store.LoadAllAsync(ct).ConfigureAwait(false);
            foreach (var s in hydrated.Summaries)
            {
                // Loaded rows overwrite any entries already in memory under the same key, so
                // anything ingested before hydration finishes is replaced.
                _byConversation[s.ConversationId] = s;
            }
            foreach (var (conversationId, msgs) in hydrated.MessagesByConversation)
            {
                _messagesByConversation[conversationId] = msgs.ToList();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Chat persistence hydration failed. Continuing with empty in-memory state.");
        }
        _hydrated = true;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// A fresh sorted copy is built on every read, so callers can hold it without seeing later
    /// changes.
    /// </summary>
    public IReadOnlyList<ConversationSummary> Conversations =>
        _byConversation.Values.OrderByDescending(c => c.LastActivityAt).ToList();

    public Guid? SelectedConversationId { get; private set; }

    public ConversationSummary? Selected
    {
        get
        {
            if (SelectedConversationId is { } id && _byConversation.TryGetValue(id, out var c))
            {
                return c;
            }
            return null;
        }
    }

    public IReadOnlyList<MessageBubble> CurrentMessages
    {
        get
        {
            if (SelectedConversationId is { } id && _messagesByConversation.TryGetValue(id, out var m))
            {
                return m;
            }
            return Array.Empty<MessageBubble>();
        }
    }

    /// <summary>
    /// Unified conversation list — all 1:1 conversations + all groups,
    /// ordered by most-recent activity (newest first).
    /// </summary>
    public IReadOnlyList<ConversationListItem> AllConversations =>
        _byConversation.Values
            .Select(c => new ConversationListItem(
                Kind: ConversationKind.Direct,
                Id: c.ConversationId,
                Label: c.PeerLabel,
                AvatarUrl: null,
                LastMessagePreview: c.LastMessagePreview,
                LastActivityAt: c.LastActivityAt,
                UnreadCount: c.UnreadCount))
            .Concat(_byGroup.Values
                .Select(g => new ConversationListItem(
                    Kind: ConversationKind.Group,
                    Id: g.GroupId,
                    Label: g.Label,
                    AvatarUrl: g.AvatarUrl,
                    LastMessagePreview: g.LastMessagePreview,
                    LastActivityAt: g.LastActivityAt,
                    UnreadCount: g.UnreadCount)))
            .OrderByDescending(i => i.LastActivityAt)
            .ToList();

    /// <summary>Badge counter — sum of unread across all convs + groups.</summary>
    public int UnreadCount =>
        _byConversation.Values.Sum(c => c.UnreadCount) +
        _byGroup.Values.Sum(g => g.UnreadCount);

    public event Action? OnChanged;

    public IReadOnlyList<MessageBubble> MessagesFor(Guid conversationId) =>
        _messagesByConversation.TryGetValue(conversationId, out var list)
            ? list
            : Array.Empty<MessageBubble>();

    // ─── Group (user-group thread) surface ───

    public IReadOnlyList<GroupConversationSummary> Groups =>
        _byGroup.Values.OrderByDescending(g => g.LastActivityAt).ToList();

    public Guid? SelectedGroupId { get; private set; }

    public GroupConversationSummary? SelectedGroup =>
        SelectedGroupId is { } id && _byGroup.TryGetValue(id, out var g) ? g : null;

    public IReadOnlyList<MessageBubble> CurrentGroupMessages =>
        SelectedGroupId is { } id && _messagesByGroup.TryGetValue(id, out var m)
            ? m
            : Array.Empty<MessageBubble>();

    public IReadOnlyList<MessageBubble> GroupMessagesFor(Guid groupId) =>
        _messagesByGroup.TryGetValue(groupId, out var list) ? list : Array.Empty<MessageBubble>();

    /// <summary>
    /// Select a group thread, refreshing its cached metadata
    /// (<see cref="GroupConversationSummary.Label"/> /
    /// <see cref="GroupConversationSummary.AvatarUrl"/> /
    /// <see cref="GroupConversationSummary.MemberCount"/>) from the
    /// REST endpoint. Degrades gracefully — a 404 (group deleted
    /// or caller no longer a member) leaves the cached summary intact
    /// and just selects the thread.
    /// </summary>
    public async Task SelectGroupAsync(Guid groupId, CancellationToken ct = default)
    {
        SelectGroup(groupId);

        if (_rest is null)
        {
            return;
        }

        try
        {
            var detail = await _rest.GetUserGroupAsync(groupId, ct).ConfigureAwait(false);
            if (detail is null)
            {
                _logger.LogInformation(
                    "Group {GroupId} returned 404 on select — caller is no longer a member or the group was deleted.",
                    groupId);
                return;
            }
            UpdateGroupSummaryFromDetail(detail);
            OnChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetUserGroupAsync failed during SelectGroupAsync for group {GroupId}; thread is selected with cached fields.", groupId);
        }
    }

    /// <summary>
    /// Mark a conversation as the active focus and pull any history the
    /// client might have missed (reconnect window, page reload, etc.).
    ///
    /// <para>
    /// Backfill is <b>chronological-merge, not prepend-on-empty</b>: the
    /// client merges REST history with whatever's already cached
    /// (via <see cref="IngestHistoryRow"/>), so a reopen with background
    /// traffic in the gap doesn't lose the gap contents.
    /// </para>
    ///
    /// <para>
    /// <b>Failure surface.</b> A backfill failure is logged at WARN and the
    /// in-memory cache renders unchanged — the failure must never crash a
    /// SelectAsync call from a Blazor render handler.
    /// </para>
    /// </summary>
    public async Task SelectAsync(Guid conversationId, CancellationToken ct = default)
    {
        Select(conversationId);

        // Backfill from server. Only runs when the transport is wired.
        if (_hub is not null)
        {
            try
            {
                // History rows pass through IngestHistoryRow one by one, so each already-cached
                // wire id is skipped and the merge is idempotent.
                var history = await _hub.LoadHistoryAsync(conversationId, ct).ConfigureAwait(false);
                foreach (var msg in history)
                {
                    IngestHistoryRow(msg);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "History backfill failed for conversation {ConversationId}",
                    conversationId);
            }
        }

        // Send read-receipts for any inbound messages in this thread
        // that we haven't already notified the server about.
        await SendPendingReadReceiptsAsync(conversationId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Peer-directed start-chat entry point.
    ///
    /// <para>
    /// Resolution order:
    /// <list type="number">
    /// <item>Look up an existing conversation in the local cache by
    ///       <c>PeerDeviceId == peerDeviceId</c>. If present, just
    ///       <see cref="SelectAsync"/> it.</item>
    /// <item>Otherwise synthesize an empty <see cref="ConversationSummary"/>,
    ///       populate <see cref="ConversationSummary.PeerUserId"/> from
    ///       the optional <paramref name="peerUserId"/> hint, then
    ///       <see cref="SelectAsync"/> it.</item>
    /// </list>
    /// Idempotent. Safe to call repeatedly with the same args.
    /// </para>
    /// </summary>
    public async Task StartConversationWithAsync(
        Guid peerDeviceId,
        string? peerLabel = null,
        Guid? peerUserId = null,
        CancellationToken ct = default)
    {
        // Guid.Empty is rejected because it would collide as a key and match summaries with an
        // unset peer.
        if (peerDeviceId == Guid.Empty)
        {
            throw new ArgumentException("peerDeviceId must not be Guid.Empty.", nameof(peerDeviceId));
        }

        // This is a linear scan over cached summaries. The first match wins if more than one
        // summary names the same peer device.
        var existing = _byConversation.Values.FirstOrDefault(c => c.PeerDeviceId == peerDeviceId);
        if (existing is not null)
        {
            // Backfill PeerUserId on conversations that don't carry one yet.
            if (peerUserId is { } hintedUserId
                && hintedUserId != Guid.Empty
                && existing.PeerUserId is null)
            {
                // The hint fills in only a missing PeerUserId. A user id that is already set is
                // never overwritten.
                var refreshed = existing with { PeerUserId = hintedUserId };
                _byConversation[existing.ConversationId] = refreshed;
                _store?.SaveSummary(refreshed);
            }
            await SelectAsync(existing.ConversationId, ct).ConfigureAwait(false);
            return;
        }

        var label = string.IsNullOrWhiteSpace(peerLabel) ? ShortLabel(peerDeviceId) : peerLabel.Trim();
        // A new conversation uses the peer device id as its key, the same temporary key
        // AppendOptimistic falls back to, so the echo can re-home both together.
        var summary = new ConversationSummary(
            ConversationId: peerDeviceId,
            PeerDeviceId: peerDeviceId,
            PeerLabel: label,
            LastMessagePreview: string.Empty,
            LastActivityAt: DateTime.UtcNow,
            UnreadCount: 0,
            PeerUserId: peerUserId is { } u && u != Guid.Empty ? u : null);
        _byConversation[peerDeviceId] = summary;
        _store?.SaveSummary(summary);

        await SelectAsync(peerDeviceId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Clear the active selection without touching cached conversation or
    /// message state. No-op when nothing is selected. Page-local; no server
    /// round-trip.
    /// </summary>
    public void Deselect()
    {
        if (SelectedConversationId is null && SelectedGroupId is null)
        {
            return;
        }

        SelectedConversationId = null;
        SelectedGroupId = null;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Make a direct conversation the one selection (a selected group is cleared), reset its
    /// unread count and notify. Page-local; no server round-trip.
    /// </summary>
    public void Select(Guid conversationId)
    {
        SelectedConversationId = conversationId;
        SelectedGroupId = null;
        MarkConversationRead(conversationId);
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Make a group the one selection (a selected direct conversation is cleared), reset the
    /// group's unread count and notify. Page-local; no server round-trip.
    /// </summary>
    public void SelectGroup(Guid groupId)
    {
        SelectedGroupId = groupId;
        SelectedConversationId = null;
        if (_byGroup.TryGetValue(groupId, out var group))
        {
            _byGroup[groupId] = group with { UnreadCount = 0 };
        }
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Optimistically append a message before the send round-trips. Status
    /// promotes to <see cref="MessageStatus.Delivered"/> on the matching
    /// local echo or stays <see cref="MessageStatus.Sending"/> if the send
    /// itself failed (caller's responsibility to call
    /// <see cref="MarkSendFailed"/> in that case).
    ///
    /// <para>
    /// The caller picks <paramref name="clientMessageId"/> so the timeline
    /// dedupe key matches the one sent on the wire.
    /// </para>
    /// </summary>
    public Guid AppendOptimistic(
        Guid peerDeviceId,
        string plaintext,
        Guid clientMessageId,
        Guid senderDeviceId,
        string senderLabel = "Me")
    {
        // A summary keyed by the server's conversation id is found through its PeerDeviceId. With
        // no summary yet, the peer device id becomes the temporary key until the echo re-homes it.
        var convId = _byConversation.Values.FirstOrDefault(c => c.PeerDeviceId == peerDeviceId)?.ConversationId ?? peerDeviceId;

        if (!_messagesByConversation.TryGetValue(convId, out var list))
        {
            list = new List<MessageBubble>();
            _messagesByConversation[convId] = list;
        }

        var sentAt = DateTime.UtcNow;
        var bubble = new MessageBubble(
            MessageId: null,
            ClientMessageId: clientMessageId,
            SenderDeviceId: senderDeviceId,
            SenderLabel: senderLabel,
            Plaintext: plaintext,
            SentAt: sentAt,
            Status: MessageStatus.Sending,
            IsOwn: true);
        list.Add(bubble);

        // Update conversation summary preview/recency optimistically.
        if (_byConversation.TryGetValue(convId, out var conv))
        {
            _byConversation[convId] = conv with
            {
                LastMessagePreview = TruncatePreview(plaintext),
                LastActivityAt = sentAt,
            };
        }
        else
        {
            _byConversation[convId] = new ConversationSummary(
                ConversationId: convId,
                PeerDeviceId: peerDeviceId,
                PeerLabel: ShortLabel(peerDeviceId),
                LastMessagePreview: TruncatePreview(plaintext),
                LastActivityAt: sentAt,
                UnreadCount: 0);
        }

        // Registering the pending entry is what lets the echo, MarkSendFailed and RetrySendAsync
        // find this bubble. Without it, all three are no-ops.
        _pendingByClientId[clientMessageId] = convId;
        _store?.SaveSummary(_byConversation[convId]);
        // Stored as pending, not confirmed, so that a reload restores it as Sending or Failed
        // until the echo promotes it.
        _store?.SavePendingMessage(convId, bubble);
        OnChanged?.Invoke();
        return convId;
    }

    /// <summary>
    /// Optimistically append an <b>attachment</b> message before the send
    /// round-trips. Mirrors <see cref="AppendOptimistic"/> but stamps the
    /// supplied <see cref="AttachmentDescriptor"/> onto the bubble, so the
    /// transcript can render a file card immediately.
    ///
    /// <para>
    /// <paramref name="caption"/> is the message's text content. It MAY be
    /// empty (an attachment-only message). The conversation preview line
    /// renders a synthetic "📎 filename" affordance when the caption is empty
    /// so the sidebar still says what just happened.
    /// </para>
    ///
    /// <para>
    /// Status and persistence mirror <see cref="AppendOptimistic"/> exactly —
    /// the only difference is the bubble's attachment field. On a failed send
    /// the caller calls <see cref="MarkSendFailed"/>.
    /// </para>
    /// </summary>
    public Guid AppendOptimisticAttachment(
        Guid peerDeviceId,
        AttachmentDescriptor attachment,
        string? caption,
        Guid clientMessageId,
        Guid senderDeviceId,
        string senderLabel = "Me")
    {
        ArgumentNullException.ThrowIfNull(attachment);

        var convId = _byConversation.Values.FirstOrDefault(c => c.PeerDeviceId == peerDeviceId)?.ConversationId ?? peerDeviceId;

        if (!_messagesByConversation.TryGetValue(convId, out var list))
        {
            list = new List<MessageBubble>();
            _messagesByConversation[convId] = list;
        }

        var sentAt = DateTime.UtcNow;
        var textual = caption ?? string.Empty;
        var bubble = new MessageBubble(
            MessageId: null,
            ClientMessageId: clientMessageId,
            SenderDeviceId: senderDeviceId,
            SenderLabel: senderLabel,
            Plaintext: textual,
            SentAt: sentAt,
            Status: MessageStatus.Sending,
            IsOwn: true,
            Attachment: attachment);
        list.Add(bubble);

        // Conversation-summary preview: prefer the textual caption when set
        // (matches the text-only path's behaviour); otherwise render a
        // synthetic file-card affordance so the sidebar still communicates
        // what just left the composer.
        var preview = !string.IsNullOrEmpty(textual)
            ? TruncatePreview(textual)
            : TruncatePreview("📎 " + attachment.FileName);

        if (_byConversation.TryGetValue(convId, out var conv))
        {
            _byConversation[convId] = conv with
            {
                LastMessagePreview = preview,
                LastActivityAt = sentAt,
            };
        }
        else
        {
            _byConversation[convId] = new ConversationSummary(
                ConversationId: convId,
                PeerDeviceId: peerDeviceId,
                PeerLabel: ShortLabel(peerDeviceId),
                LastMessagePreview: preview,
                LastActivityAt: sentAt,
                UnreadCount: 0);
        }

        _pendingByClientId[clientMessageId] = convId;
        _store?.SaveSummary(_byConversation[convId]);
        _store?.SavePendingMessage(convId, bubble);
        OnChanged?.Invoke();
        return convId;
    }

    /// <summary>Receive a live message off the hub (SignalR path or loopback echo).</summary>
    /// <remarks>
    /// <b>Dedupe is on the server id, not client_message_id.</b>
    /// Any ingest whose wire <c>MessageId</c> is already present in the
    /// conversation is a no-op, even when it arrives via a different code path.
    /// </remarks>
    public void Ingest(DecryptedDirectMessage msg)
    {
        // Local echo of our own outbound send: patch the optimistic bubble
        // instead of rendering the message a second time.
        if (msg.IsLocalEcho)
        {
            IngestLocalEcho(msg);
            return;
        }

        // A frame with neither text nor an attachment has nothing to render and is ignored. An
        // empty string still passes this check.
        if (msg.Plaintext is null && msg.Attachment is null) { return; }

        var convId = msg.ConversationId;
        if (!_messagesByConversation.TryGetValue(convId, out var list))
        {
            list = new List<MessageBubble>();
            _messagesByConversation[convId] = list;
        }

        // De-dupe on wire id. The optimistic bubble has MessageId=null until
        // its echo arrives, so keying on client_message_id could render the
        // bubble twice.
        if (list.Any(b => b.MessageId == msg.MessageId))
        {
            return;
        }

        var plaintext = msg.Plaintext ?? string.Empty;
        var bubble = new MessageBubble(
            MessageId: msg.MessageId,
            ClientMessageId: msg.ClientMessageId,
            SenderDeviceId: msg.SenderDeviceId,
            SenderLabel: msg.SenderLabel,
            Plaintext: plaintext,
            SentAt: msg.SentAt,
            Status: MessageStatus.Received,
            IsOwn: false,
            Attachment: msg.Attachment);
        list.Add(bubble);

        var preview = !string.IsNullOrEmpty(plaintext)
            ? TruncatePreview(plaintext)
            : (msg.Attachment is not null ? TruncatePreview("📎 " + msg.Attachment.FileName) : string.Empty);

        // An inbound message counts as unread only when its conversation is not the open one. When
        // the delta is 0 the receipt is sent right away below.
        var unreadDelta = SelectedConversationId == convId ? 0 : 1;
        if (_byConversation.TryGetValue(convId, out var conv))
        {
            _byConversation[convId] = conv with
            {
                LastMessagePreview = preview,
                LastActivityAt = msg.SentAt,
                UnreadCount = conv.UnreadCount + unreadDelta,
                PeerLabel = string.IsNullOrEmpty(conv.PeerLabel) ? msg.SenderLabel : conv.PeerLabel,
            };
        }
        else
        {
            _byConversation[convId] = new ConversationSummary(
                ConversationId: convId,
                PeerDeviceId: msg.SenderDeviceId,
                PeerLabel: msg.SenderLabel,
                LastMessagePreview: preview,
                LastActivityAt: msg.SentAt,
                UnreadCount: unreadDelta);
        }

        _store?.SaveSummary(_byConversation[convId]);
        _store?.SaveConfirmedMessage(convId, bubble);
        OnChanged?.Invoke();

        // Send the read receipt at arrival when this conversation is the
        // one currently open. Otherwise the receipt goes out on the next
        // open via SendPendingReadReceiptsAsync.
        if (unreadDelta == 0)
        {
            // Fire-and-forget: Ingest stays synchronous for the hub callback. The task handles its
            // own exceptions, so nothing is left unobserved.
            _ = SendReadReceiptOnArrivalAsync(msg.MessageId);
        }
    }

    /// <summary>Reset the unread counter on the conversation when the user opens it.</summary>
    public void MarkConversationRead(Guid conversationId)
    {
        if (_byConversation.TryGetValue(conversationId, out var conv) && conv.UnreadCount > 0)
        {
            var updated = conv with { UnreadCount = 0 };
            _byConversation[conversationId] = updated;
            _store?.SaveSummary(updated);
            OnChanged?.Invoke();
        }
    }

    /// <summary>
    /// Transition an optimistic bubble to <see cref="MessageStatus.Failed"/>
    /// with operator-visible <paramref name="errorDetail"/> text, so the
    /// composer view can render the error inline next to the message.
    ///
    /// No-op if the bubble is unknown or already Failed.
    /// </summary>
    public void MarkSendFailed(Guid clientMessageId, string errorDetail)
    {
        // The pending map is the only route to the conversation. Once the echo has cleared it, a
        // late failure cannot downgrade a Delivered bubble.
        if (!_pendingByClientId.TryGetValue(clientMessageId, out var convId))
        {
            // Pending entry already cleared (local echo arrived, page
            // reload, etc.) — nothing to patch.
            return;
        }

        if (!_messagesByConversation.TryGetValue(convId, out var list))
        {
            return;
        }

        var idx = list.FindIndex(b => b.ClientMessageId == clientMessageId);
        if (idx < 0)
        {
            return;
        }

        var existing = list[idx];
        // The first failure detail is kept. A later call with a different text is ignored.
        if (existing.Status == MessageStatus.Failed)
        {
            return;
        }

        var updated = existing with
        {
            Status = MessageStatus.Failed,
            ErrorDetail = errorDetail,
        };
        list[idx] = updated;

        _store?.SavePendingMessage(convId, updated);
        OnChanged?.Invoke();
    }

    /// <summary>
    /// User-driven retry of a <see cref="MessageStatus.Failed"/> outbound
    /// message. Flips the bubble back to <see cref="MessageStatus.Sending"/>,
    /// clears its <see cref="MessageBubble.ErrorDetail"/>, and re-issues
    /// <see cref="ChatHubConnection.SendDirectMessageAsync"/> with the
    /// ORIGINAL <paramref name="clientMessageId"/> pinned, so the server can
    /// dedupe a retry whose first attempt actually landed.
    ///
    /// <para>
    /// <b>No-op cases.</b> Returns <c>false</c> without raising when:
    /// the bubble is not Failed; the optimistic state has been evicted;
    /// the conversation is unknown; or the hub client is null / read-only.
    /// </para>
    ///
    /// <para>
    /// <b>Second failure.</b> The bubble is marked Failed again with the new
    /// error detail, the failure is logged, and <c>false</c> is returned.
    /// </para>
    ///
    /// <para>Returns <c>true</c> when a retry was sent successfully.</para>
    /// </summary>
    public async Task<bool> RetrySendAsync(Guid clientMessageId, CancellationToken ct = default)
    {
        if (_hub is null)
        {
            _logger.LogWarning(
                "RetrySendAsync called without a registered ChatHubConnection — no-op.");
            return false;
        }
        if (_hub.IsReadOnly)
        {
            _logger.LogInformation(
                "RetrySendAsync blocked: chat module is read-only (retirement mode).");
            return false;
        }

        if (!_pendingByClientId.TryGetValue(clientMessageId, out var convId))
        {
            // Page reload between failure and retry, or the send was
            // already confirmed. Nothing to retry.
            return false;
        }

        if (!_messagesByConversation.TryGetValue(convId, out var list))
        {
            return false;
        }

        if (!_byConversation.TryGetValue(convId, out var summary))
        {
            return false;
        }

        var idx = list.FindIndex(b => b.ClientMessageId == clientMessageId);
        if (idx < 0)
        {
            return false;
        }

        var existing = list[idx];
        // Only Failed bubbles are retried. A Sending bubble may still be in flight, and retrying
        // it would double-send.
        if (existing.Status != MessageStatus.Failed)
        {
            // Defensive — the UI shouldn't render a Retry button on a
            // non-Failed bubble.
            return false;
        }

        // Flip back to Sending and clear the prior failure text.
        var flipped = existing with
        {
            Status = MessageStatus.Sending,
            ErrorDetail = null,
        };
        // The Sending state is written and rendered before the await, so the bubble shows progress
        // and a reload during the send restores it as Sending.
        list[idx] = flipped;
        _store?.SavePendingMessage(convId, flipped);
        OnChanged?.Invoke();

        try
        {
            // Re-issue with the SAME clientMessageId; an attachment bubble goes again as its file
            // payload, with its text as the caption.
            await (flipped.Attachment is { } attachment
                ? _hub.SendDirectAttachmentAsync(summary.PeerDeviceId, attachment,
                    string.IsNullOrEmpty(flipped.Plaintext) ? null : flipped.Plaintext,
                    senderLabel: null, clientMessageId: clientMessageId, ct: ct)
                : _hub.SendDirectMessageAsync(
                    peerDeviceId: summary.PeerDeviceId,
                    plaintext: flipped.Plaintext ?? string.Empty,
                    senderLabel: null,
                    clientMessageId: clientMessageId,
                    ct: ct)).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            // Second consecutive failure — put the bubble back to Failed
            // with the newest error detail.
            _logger.LogWarning(
                ex,
                "Retry send for client message {ClientMessageId} failed; bubble stays in Failed state.",
                clientMessageId);
            // MarkSendFailed finds the bubble because it is in Sending now and the pending entry
            // is still present.
            MarkSendFailed(clientMessageId, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Transition an own-message bubble to <see cref="MessageStatus.ReadByPeer"/>
    /// after a server-side read receipt frame arrives.
    ///
    /// <para>
    /// <b>No-op cases.</b> Returns silently when:
    /// (a) the message id refers to an inbound message, or
    /// (b) the message id has no local bubble, or
    /// (c) the bubble is already at <c>ReadByPeer</c>.
    /// </para>
    /// </summary>
    public void MarkBubbleReadByPeer(Guid messageId)
    {
        // A linear scan across every conversation. The first bubble with this wire id decides the
        // outcome, and the method returns without looking further.
        foreach (var (convId, list) in _messagesByConversation)
        {
            var idx = list.FindIndex(b => b.MessageId == messageId);
            if (idx < 0)
            {
                continue;
            }
            var existing = list[idx];

            // Only the sender's own bubbles transition to ReadByPeer; the
            // client is the policy boundary for that rule.
            if (!existing.IsOwn)
            {
                // Return rather than continue: once the id is found on an inbound bubble, no other
                // conversation is searched.
                return;
            }

            if (existing.Status == MessageStatus.ReadByPeer)
            {
                return;
            }

            var updated = existing with { Status = MessageStatus.ReadByPeer };
            list[idx] = updated;
            _store?.SaveConfirmedMessage(convId, updated);
            OnChanged?.Invoke();
            return;
        }
    }

    /// <summary>
    /// "Forget state" — clear every conversation and message bubble from
    /// the page state and from the persistence store (when wired). Network
    /// is not touched. Idempotent — safe to call on an empty cache and safe
    /// to call repeatedly.
    /// </summary>
    public async Task ForgetAllConversationsAsync(CancellationToken ct = default)
    {
        // Counts are taken before clearing so OnChanged fires only when there was something to
        // remove.
        var messageListCount = _messagesByConversation.Count;
        var conversationCount = _byConversation.Count;

        _messagesByConversation.Clear();
        _byConversation.Clear();
        _pendingByClientId.Clear();
        _readReceiptsSent.Clear();
        _activelyTypingPeers.Clear();
        // Cached expiry sources are dropped without being cancelled, so a pending expiry timer
        // still runs. Its Remove calls then find nothing and it exits quietly.
        _peerTypingExpiry.Clear();
        _outboundTyping.Clear();
        // Group threads share the same lifecycle: forgetting one forgets
        // the other.
        _messagesByGroup.Clear();
        _byGroup.Clear();
        _pendingGroupByClientId.Clear();

        // Selection is cleared without its own change flag. If both maps were empty but something
        // was selected, no OnChanged is raised.
        if (SelectedConversationId is not null || SelectedGroupId is not null)
        {
            SelectedConversationId = null;
            SelectedGroupId = null;
        }

        if (_store is not null)
        {
            try
            {
                await _store.ClearAllAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ForgetAllConversationsAsync persistence cleanup failed; in-memory state already cleared.");
            }
        }

        if (messageListCount > 0 || conversationCount > 0)
        {
            OnChanged?.Invoke();
        }
    }

    /// <summary>
    /// Remove a single conversation and any associated pending-send
    /// bookkeeping. Same in-memory + persistence shape as
    /// <see cref="ForgetAllConversationsAsync"/> but filtered to one
    /// <paramref name="conversationId"/>.
    /// </summary>
    public async Task ForgetConversationAsync(Guid conversationId, CancellationToken ct = default)
    {
        var changed = false;

        if (_byConversation.Remove(conversationId)) { changed = true; }
        if (_messagesByConversation.Remove(conversationId)) { changed = true; }

        // The keys are copied with ToList first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var pid in _pendingByClientId.Where(kv => kv.Value == conversationId).Select(kv => kv.Key).ToList())
        {
            _pendingByClientId.Remove(pid);
        }

        if (SelectedConversationId == conversationId)
        {
            SelectedConversationId = null;
            changed = true;
        }

        if (_store is not null)
        {
            try
            {
                await _store.ForgetConversationAsync(conversationId, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ForgetConversationAsync persistence cleanup failed for {ConversationId}; in-memory state already cleared.", conversationId);
            }
        }

        if (changed)
        {
            OnChanged?.Invoke();
        }
    }

    /// <summary>
    /// Like <see cref="Ingest"/> but preserves wire ordering — appends at
    /// the right position by SentAt and skips ids already present.
    /// </summary>
    public void IngestHistoryRow(DecryptedDirectMessage msg)
    {
        // Local echoes and rows with neither text nor an attachment are not part of the
        // history merge.
        if (msg.IsLocalEcho) { return; }
        if (msg.Plaintext is null && msg.Attachment is null) { return; }

        var convId = msg.ConversationId;
        if (!_messagesByConversation.TryGetValue(convId, out var list))
        {
            list = new List<MessageBubble>();
            _messagesByConversation[convId] = list;
        }

        if (list.Any(b => b.MessageId == msg.MessageId))
        {
            return;
        }

        var plaintext = msg.Plaintext ?? string.Empty;
        var bubble = new MessageBubble(
            MessageId: msg.MessageId,
            ClientMessageId: msg.ClientMessageId,
            SenderDeviceId: msg.SenderDeviceId,
            SenderLabel: msg.SenderLabel,
            Plaintext: plaintext,
            SentAt: msg.SentAt,
            Status: MessageStatus.Received,
            IsOwn: false,
            Attachment: msg.Attachment);
        // The same preview as live Ingest: the text, else the file name.
        var rowPreview = !string.IsNullOrEmpty(plaintext)
            ? TruncatePreview(plaintext)
            : (msg.Attachment is not null ? TruncatePreview("📎 " + msg.Attachment.FileName) : string.Empty);

        // History rows are always filed as inbound (IsOwn false, Received), including rows this
        // device sent. Those then count toward read receipts and never reach ReadByPeer.
        list.Add(bubble);
        _store?.SaveConfirmedMessage(convId, bubble);
        // The sort runs on every row. For n history rows that is n sorts of a growing list.
        // List.Sort is not stable, so rows with equal SentAt may swap.
        list.Sort((a, b) => a.SentAt.CompareTo(b.SentAt));

        // Don't bump unread for backlog ingest — different from Ingest, which
        // assumes a fresh inbound. Update preview/recency only if this row
        // is newer than what's already cached.
        if (_byConversation.TryGetValue(convId, out var conv))
        {
            // Preview and recency move only forward. For example, with cached activity at 10:05, a
            // backfilled 10:00 row leaves both the preview and LastActivityAt as they were.
            var latest = msg.SentAt > conv.LastActivityAt ? msg.SentAt : conv.LastActivityAt;
            var preview = msg.SentAt > conv.LastActivityAt
                ? rowPreview
                : conv.LastMessagePreview;
            _byConversation[convId] = conv with { LastActivityAt = latest, LastMessagePreview = preview };
        }
        else
        {
            // A conversation first seen through history takes the row's sender as its peer, so if
            // that row is our own, the peer device is set to ourselves.
            _byConversation[convId] = new ConversationSummary(
                ConversationId: convId,
                PeerDeviceId: msg.SenderDeviceId,
                PeerLabel: msg.SenderLabel,
                LastMessagePreview: rowPreview,
                LastActivityAt: msg.SentAt,
                UnreadCount: 0);
        }

        _store?.SaveSummary(_byConversation[convId]);
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Send a read-receipt for every inbound (not-from-self) message in
    /// <paramref name="conversationId"/> that we haven't already announced.
    /// Called from <see cref="SelectAsync"/> after the history backfill.
    /// Failures are logged as warnings and the message id is dropped from
    /// the sent set so the receipt is retried on the next select.
    /// </summary>
    public async Task SendPendingReadReceiptsAsync(Guid conversationId, CancellationToken ct = default)
    {
        if (_rest is null || _localDevice is null)
        {
            return;
        }

        var ourId = _localDevice.DeviceId;
        // An unprovisioned device has an empty id. Receipts are skipped and not reserved, so they
        // go out on a later select.
        if (ourId == Guid.Empty)
        {
            return;
        }

        if (!_messagesByConversation.TryGetValue(conversationId, out var msgs))
        {
            return;
        }

        // Only inbound bubbles that have a server id are eligible. Optimistic own bubbles with a
        // null MessageId are excluded by the pattern.
        var pending = msgs
            .Where(b => !b.IsOwn && b.MessageId is { } id && !_readReceiptsSent.Contains(id))
            .Select(b => b.MessageId!.Value)
            .ToList();

        foreach (var msgId in pending)
        {
            // The id is reserved before the await, so the on-arrival path that runs during this
            // loop sees it as already sent. On failure it is released so the next select retries
            // it.
            _readReceiptsSent.Add(msgId);
            try
            {
                await _rest.MarkReadAsync(msgId, ourId, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _readReceiptsSent.Remove(msgId);
                _logger.LogWarning(ex, "MarkReadAsync failed for message {MessageId}; will retry on next select.", msgId);
            }
        }
    }

    /// <summary>
    /// Fire the read-receipt at the moment an inbound message arrives in
    /// the open conversation, rather than at the next conversation re-open
    /// via <see cref="SendPendingReadReceiptsAsync"/>. The two paths share
    /// the <see cref="_readReceiptsSent"/> dedupe set so neither path can
    /// double-fire.
    /// </summary>
    private async Task SendReadReceiptOnArrivalAsync(Guid messageId, CancellationToken ct = default)
    {
        if (_rest is null || _localDevice is null)
        {
            return;
        }

        var ourId = _localDevice.DeviceId;
        if (ourId == Guid.Empty)
        {
            return;
        }

        // Reserve the messageId before calling MarkReadAsync so a second
        // path can't fire the same receipt.
        if (!_readReceiptsSent.Add(messageId))
        {
            return;
        }

        try
        {
            await _rest.MarkReadAsync(messageId, ourId, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Receipts are best-effort. A failure here means the next
            // SelectAsync re-fires the receipt.
            _readReceiptsSent.Remove(messageId);
            _logger.LogWarning(ex,
                "MarkReadAsync (on-arrival) failed for message {MessageId}; deferring to next SelectAsync.",
                messageId);
        }
    }

    // ─── Group (user-group thread) surface ───

    /// <summary>
    /// Push a decrypted inbound group message into the per-group state.
    /// Mirrors <see cref="Ingest"/> but keyed on
    /// <see cref="DecryptedGroupMessage.UserGroupId"/> instead of
    /// <c>ConversationId</c>. Dedupes against MessageId — a duplicate
    /// delivery silently no-ops.
    /// </summary>
    public void IngestGroup(DecryptedGroupMessage msg)
    {
        var groupId = msg.UserGroupId;
        if (!_messagesByGroup.TryGetValue(groupId, out var list))
        {
            list = new List<MessageBubble>();
            _messagesByGroup[groupId] = list;
        }

        // Group ingest has no local-echo branch, so our own group sends are matched only by wire
        // id. The optimistic bubble keeps a null MessageId.
        if (list.Any(b => b.MessageId == msg.MessageId))
        {
            return;
        }

        var bubble = new MessageBubble(
            MessageId: msg.MessageId,
            ClientMessageId: msg.ClientMessageId,
            SenderDeviceId: msg.SenderDeviceId,
            SenderLabel: msg.SenderLabel,
            Plaintext: msg.Plaintext,
            SentAt: msg.SentAt,
            Status: MessageStatus.Received,
            IsOwn: false);
        list.Add(bubble);

        // The unread rule is the same as for direct messages: zero when the group is the open
        // thread.
        var unreadDelta = SelectedGroupId == groupId ? 0 : 1;
        if (_byGroup.TryGetValue(groupId, out var conv))
        {
            _byGroup[groupId] = conv with
            {
                LastMessagePreview = TruncatePreview(msg.Plaintext),
                LastActivityAt = msg.SentAt,
                UnreadCount = conv.UnreadCount + unreadDelta,
            };
        }
        else
        {
            // An unknown group gets a synthetic label and MemberCount 0 until
            // UpdateGroupSummaryFromDetail fills in real metadata.
            _byGroup[groupId] = new GroupConversationSummary(
                GroupId: groupId,
                Label: GroupShortLabel(groupId),
                AvatarUrl: null,
                LastMessagePreview: TruncatePreview(msg.Plaintext),
                LastActivityAt: msg.SentAt,
                UnreadCount: unreadDelta,
                MemberCount: 0);
        }

        OnChanged?.Invoke();
    }

    /// <summary>
    /// Flatten every member's device set into a unique list of recipient
    /// <c>deviceIds</c>, excluding the caller's own device. Backs
    /// <see cref="SendUserGroupMessageAsync"/>'s recipient resolution.
    /// Deduplicated by deviceId, preserving first-seen order.
    /// </summary>
    internal static IReadOnlyList<Guid> FlattenGroupRecipients(
        IReadOnlyList<UserGroupMemberDto> members,
        Guid ourDeviceId)
    {
        var seen = new HashSet<Guid>();
        var ordered = new List<Guid>();
        foreach (var member in members)
        {
            foreach (var d in member.Devices)
            {
                // Our own device is excluded. A group where only we have devices yields an empty
                // list.
                if (d.DeviceId == ourDeviceId) { continue; }
                // HashSet.Add returns false for a repeat, so a device listed under two members is
                // sent once, in first-seen order.
                if (seen.Add(d.DeviceId)) { ordered.Add(d.DeviceId); }
            }
        }
        return ordered;
    }

    /// <summary>
    /// Refresh <see cref="GroupConversationSummary.Label"/>,
    /// <see cref="GroupConversationSummary.AvatarUrl"/>, and
    /// <see cref="GroupConversationSummary.MemberCount"/> on the cached
    /// summary. Creates a summary from the detail when no slot exists yet.
    /// </summary>
    private void UpdateGroupSummaryFromDetail(UserGroupDetailDto detail)
    {
        // MemberCount counts members, not devices, so a member with three devices counts as 1.
        var memberCount = detail.Members.Count;
        if (_byGroup.TryGetValue(detail.Id, out var existing))
        {
            _byGroup[detail.Id] = existing with
            {
                Label = detail.Name,
                AvatarUrl = detail.AvatarUrl,
                MemberCount = memberCount,
            };
        }
        else
        {
            _byGroup[detail.Id] = new GroupConversationSummary(
                GroupId: detail.Id,
                Label: detail.Name,
                AvatarUrl: detail.AvatarUrl,
                LastMessagePreview: string.Empty,
                LastActivityAt: detail.CreatedAt,
                UnreadCount: 0,
                MemberCount: memberCount);
        }
    }

    /// <summary>Synthetic display label when a group has no cached metadata.</summary>
    private static string GroupShortLabel(Guid groupId)
    {
        var hex = groupId.ToString("N");
        return $"Group {hex[..8]}";
    }

    /// <summary>
    /// Sender-side optimistic-bubble promotion. Called from
    /// <see cref="Ingest"/> when the inbound frame is the loopback echo of
    /// an outbound send (<c>DecryptedDirectMessage.IsLocalEcho</c>).
    ///
    /// <para>
    /// The optimistic bubble is looked up by <c>clientMessageId</c>, patched
    /// in place with the canonical wire <c>messageId</c>, the server's
    /// <c>SentAt</c> and <see cref="MessageStatus.Delivered"/>, and the
    /// pending entry is cleared. If the optimistic state is gone the echo
    /// is dropped — the history path adds the message on next selection.
    /// </para>
    /// </summary>
    private void IngestLocalEcho(DecryptedDirectMessage msg)
    {
        if (msg.ClientMessageId is not { } cid)
        {
            // No client message id to match against. Drop.
            return;
        }
        if (!_pendingByClientId.TryGetValue(cid, out var convId))
        {
            // Pending entry already cleared — page reload, second
            // echo, or the cmid pre-dates this session. Drop.
            return;
        }
        // The entry is removed before re-keying, so a second echo with the same client id is
        // dropped at the check above instead of patching twice.
        _pendingByClientId.Remove(cid);

        // The echo carries the server's conversation id, which may differ
        // from the local key the optimistic bubble was filed under. Re-home
        // the optimistic state to the echo's conversation id so subsequent
        // inbound frames and MessagesFor(...) line up.
        if (convId != msg.ConversationId)
        {
            // Re-key the in-memory caches under the new convId.
            if (_messagesByConversation.Remove(convId, out var oldList))
            {
                if (_messagesByConversation.TryGetValue(msg.ConversationId, out var newList))
                {
                    // The local key usually has no list of its own on the server id yet, but if
                    // inbound traffic already created one, the optimistic bubbles are appended
                    // after it unsorted, so order within the merged list is not chronological
                    // until a history sort runs.
                    newList.AddRange(oldList);
                }
                else
                {
                    _messagesByConversation[msg.ConversationId] = oldList;
                }
            }
            if (_byConversation.Remove(convId, out var oldSummary))
            {
                // If a summary already exists under the server id, it wins and the locally
                // synthesized summary is dropped. Its PeerUserId hint or label is lost, not
                // merged.
                if (!_byConversation.ContainsKey(msg.ConversationId))
                {
                    _byConversation[msg.ConversationId] = oldSummary with
                    {
                        ConversationId = msg.ConversationId,
                    };
                }
                // The summary stored under the temporary key goes too, or every hydrate would
                // bring it back as a second, empty conversation.
                _ = _store?.ForgetConversationAsync(convId);
            }
            // Keep the selection on the re-keyed conversation.
            if (SelectedConversationId == convId)
            {
                SelectedConversationId = msg.ConversationId;
            }
        }

        if (_messagesByConversation.TryGetValue(msg.ConversationId, out var list))
        {
            var idx = list.FindIndex(b => b.ClientMessageId == cid);
            if (idx >= 0)
            {
                var patched = list[idx] with
                {
                    MessageId = msg.MessageId,
                    Status = MessageStatus.Delivered,
                    SentAt = msg.SentAt,
                };
                list[idx] = patched;

                // Also promote the stored pending row so a page reload
                // doesn't replay the bubble as Sending / Failed.
                _store?.PromotePendingToConfirmed(
                    oldConversationId: convId,
                    newConversationId: msg.ConversationId,
                    clientMessageId: cid,
                    confirmed: patched);

                if (_byConversation.TryGetValue(msg.ConversationId, out var conv))
                {
                    _store?.SaveSummary(conv);
                }
            }
        }

        OnChanged?.Invoke();
    }

    /// <summary>
    /// Send a composer message into a user-group conversation. Fans out to
    /// every member device (resolved from the group detail REST endpoint)
    /// except our own. Optimistically appends a Sending bubble to the local
    /// state (mirrors <see cref="AppendOptimistic"/>). When the server call
    /// was made the bubble is promoted to <see cref="MessageStatus.Delivered"/>;
    /// otherwise it is marked Failed with a reason. On throw it's marked
    /// Failed and the exception is re-thrown for surface-level error UI.
    /// </summary>
    public async Task<GroupSendResult> SendUserGroupMessageAsync(
        Guid groupId,
        string plaintext,
        string? senderLabel = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(plaintext))
        {
            throw new ArgumentException("Plaintext cannot be empty.", nameof(plaintext));
        }
        if (_hub is null)
        {
            throw new InvalidOperationException(
                "SendUserGroupMessageAsync requires a registered ChatHubConnection — none was injected.");
        }
        if (_hub.IsReadOnly)
        {
            throw new InvalidOperationException(
                "Chat module is in read-only mode. Sending is disabled — use the history export surface.");
        }
        if (_rest is null)
        {
            throw new InvalidOperationException(
                "SendUserGroupMessageAsync requires a registered ChatRestClient — none was injected.");
        }
        if (_localDevice is null)
        {
            throw new InvalidOperationException(
                "SendUserGroupMessageAsync requires a registered IChatLocalDevice — none was injected.");
        }

        // The device must exist before its id is read. Otherwise DeviceId may still be empty and
        // the send is rejected below.
        await _localDevice.EnsureDeviceAsync(ct).ConfigureAwait(false);
        var ourDeviceId = _localDevice.DeviceId;
        if (ourDeviceId == Guid.Empty)
        {
            throw new InvalidOperationException(
                "Local chat device has not been provisioned yet — IChatLocalDevice returned an empty device id.");
        }

        // Resolve recipients fresh on every send so membership changes are
        // picked up immediately.
        var detail = await _rest.GetUserGroupAsync(groupId, ct).ConfigureAwait(false);
        if (detail is null)
        {
            throw new InvalidOperationException(
                $"Group {groupId} is no longer available (404). The group may have been deleted, or you may have been removed from its membership.");
        }
        UpdateGroupSummaryFromDetail(detail);

        var recipientDeviceIds = FlattenGroupRecipients(detail.Members, ourDeviceId);
        // With no peer devices, no bubble is appended and no server call is made. The result
        // reports ClientMessageId Guid.Empty and ServerCallMade false.
        if (recipientDeviceIds.Count == 0)
        {
            // No peer devices besides our own: nothing to send.
            _logger.LogInformation(
                "Group send aborted: group {GroupId} has no peer devices besides our own.",
                groupId);
            return new GroupSendResult(
                ClientMessageId: Guid.Empty,
                SenderDeviceId: ourDeviceId,
                DeliveredRecipients: Array.Empty<Guid>(),
                FailedRecipients: Array.Empty<Guid>(),
                MissingPrekeyRecipients: Array.Empty<Guid>(),
                ServerCallMade: false);
        }

        var clientMessageId = Guid.NewGuid();
        // The bubble is appended only after recipients resolve, so validation and 404 errors above
        // leave no orphan Sending bubble.
        AppendOptimisticGroup(groupId, plaintext, clientMessageId, ourDeviceId,
            senderLabel: string.IsNullOrEmpty(senderLabel) ? "Me" : senderLabel);

        GroupSendResult result;
        try
        {
            result = await _hub.SendUserGroupMessageAsync(
                groupId,
                plaintext,
                recipientDeviceIds,
                senderLabel,
                clientMessageId,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Group send for group {GroupId} (cmid={ClientMessageId}) threw; bubble marked Failed.",
                groupId, clientMessageId);
            // The bubble is marked Failed before the rethrow, so the transcript shows the error
            // even if the caller's handler does nothing more.
            MarkGroupSendFailed(clientMessageId, ex.Message);
            throw;
        }

        // Success here means the call was made, not that every recipient got the message. Partial
        // failures show only in the returned result.
        if (result.ServerCallMade)
        {
            PromoteGroupOutboundToDelivered(clientMessageId);
        }
        else
        {
            // No server call was made — no recipient had registered keys,
            // or encryption failed for every recipient. Surface as a Failed
            // bubble with a clear reason.
            var reason = result.MissingPrekeyRecipients.Count > 0 && result.FailedRecipients.Count == 0
                ? $"No recipient has chat keys registered ({result.MissingPrekeyRecipients.Count} missing)."
                : $"No reachable recipients ({result.MissingPrekeyRecipients.Count} missing-prekey, {result.FailedRecipients.Count} crypto failures).";
            MarkGroupSendFailed(clientMessageId, reason);
        }

        return result;
    }

    /// <summary>
    /// Optimistically append a group bubble before the send round-trips.
    /// Status promotes to <see cref="MessageStatus.Delivered"/> on a
    /// successful send or to <see cref="MessageStatus.Failed"/> on failure.
    /// Caller's <paramref name="clientMessageId"/> matches the one sent on
    /// the wire.
    /// </summary>
    public Guid AppendOptimisticGroup(
        Guid groupId,
        string plaintext,
        Guid clientMessageId,
        Guid senderDeviceId,
        string senderLabel = "Me")
    {
        if (!_messagesByGroup.TryGetValue(groupId, out var list))
        {
            list = new List<MessageBubble>();
            _messagesByGroup[groupId] = list;
        }

        var sentAt = DateTime.UtcNow;
        var bubble = new MessageBubble(
            MessageId: null,
            ClientMessageId: clientMessageId,
            SenderDeviceId: senderDeviceId,
            SenderLabel: senderLabel,
            Plaintext: plaintext,
            SentAt: sentAt,
            Status: MessageStatus.Sending,
            IsOwn: true);
        list.Add(bubble);

        if (_byGroup.TryGetValue(groupId, out var conv))
        {
            _byGroup[groupId] = conv with
            {
                LastMessagePreview = TruncatePreview(plaintext),
                LastActivityAt = sentAt,
            };
        }
        else
        {
            _byGroup[groupId] = new GroupConversationSummary(
                GroupId: groupId,
                Label: GroupShortLabel(groupId),
                AvatarUrl: null,
                LastMessagePreview: TruncatePreview(plaintext),
                LastActivityAt: sentAt,
                UnreadCount: 0,
                MemberCount: 0);
        }

        // Group pending sends are tracked apart from direct ones and are never persisted, so a
        // reload loses them.
        _pendingGroupByClientId[clientMessageId] = groupId;
        OnChanged?.Invoke();
        return groupId;
    }

    /// <summary>
    /// Promote an outbound group bubble to <see cref="MessageStatus.Delivered"/>
    /// after the server call succeeds. Idempotent — a no-op if the
    /// bubble is missing or already Delivered.
    /// </summary>
    public void PromoteGroupOutboundToDelivered(Guid clientMessageId)
    {
        if (!_pendingGroupByClientId.TryGetValue(clientMessageId, out var groupId))
        {
            return;
        }
        if (!_messagesByGroup.TryGetValue(groupId, out var list))
        {
            return;
        }
        var idx = list.FindIndex(b => b.ClientMessageId == clientMessageId);
        if (idx < 0)
        {
            return;
        }
        var existing = list[idx];
        if (existing.Status == MessageStatus.Delivered)
        {
            return;
        }
        list[idx] = existing with { Status = MessageStatus.Delivered };
        // The pending entry is removed only on promotion. A failed group bubble keeps its entry,
        // but only direct sends have a retry path.
        _pendingGroupByClientId.Remove(clientMessageId);
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Mark a group bubble as failed (send rejected / wire error). No-op
    /// if already Failed — preserves the first failure detail.
    /// </summary>
    public void MarkGroupSendFailed(Guid clientMessageId, string errorDetail)
    {
        if (!_pendingGroupByClientId.TryGetValue(clientMessageId, out var groupId))
        {
            return;
        }
        if (!_messagesByGroup.TryGetValue(groupId, out var list))
        {
            return;
        }
        var idx = list.FindIndex(b => b.ClientMessageId == clientMessageId);
        if (idx < 0)
        {
            return;
        }
        var existing = list[idx];
        if (existing.Status == MessageStatus.Failed)
        {
            return;
        }
        list[idx] = existing with
        {
            Status = MessageStatus.Failed,
            ErrorDetail = errorDetail,
        };
        OnChanged?.Invoke();
    }

    private static string TruncatePreview(string text)
        => text.Length <= 80 ? text : text[..80] + "…";

    private static string ShortLabel(Guid deviceId)
    {
        var hex = deviceId.ToString("N");
        // Takes the first 8 of 32 hex digits from the "N" format, for example "Device 1a2b3c4d".
        // It is for display only and not unique.
        return $"Device {hex[..8]}";
    }

    // ─── Ephemeral "X is typing…" surface ───
    //
    // The receiver clears the indicator when its own 6 s expiry fires
    // (canonical case: peer hits Enter without ever sending an explicit
    // stop). The sender's outbound heartbeat keeps the timer pinned high
    // WHILE the user is actually typing; a composer-idle timer (6 s of no
    // activity) then sends one stop frame so the peer doesn't have to wait
    // for the receiver-side TTL.

    /// <summary>
    /// Receiver-side TTL — long enough that a pause between keystrokes
    /// doesn't flap the indicator, short enough that a peer who closed the
    /// tab mid-typing clears within ~6 s.
    /// </summary>
    public static readonly TimeSpan PeerTypingTtl = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Minimum gap between sender-side typing heartbeats. Activity fires on
    /// every keystroke; the throttle collapses high-rate typing into a single
    /// wire frame every ~4 s, inside the peer's 6 s TTL.
    /// </summary>
    public static readonly TimeSpan ComposerHeartbeatInterval = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Sender-side composer-idle stop timer. Resets on every
    /// composer activity; fires a <c>typing_stop</c> after 6 s
    /// of no further keystrokes.
    /// </summary>
    public static readonly TimeSpan ComposerIdleStop = TimeSpan.FromSeconds(6);

    /// <summary>
    /// <c>true</c> iff the peer in <paramref name="conversationId"/>
    /// has a non-expired <c>typing_start</c> registration in the
    /// local ephemeral set. Writes to <see cref="_activelyTypingPeers"/>
    /// fire OnChanged so the page re-renders on flip.
    /// </summary>
    public bool IsPeerTyping(Guid conversationId)
    {
        if (!_byConversation.TryGetValue(conversationId, out var conv))
        {
            return false;
        }
        var peerUserId = conv.PeerUserId;
        // Typing is tracked by user id but conversations by device. A conversation without a
        // PeerUserId never shows the indicator.
        return peerUserId is { } uid && _activelyTypingPeers.Contains(uid);
    }

    /// <summary>
    /// Receive a remote <c>typing_*</c> event. Updates
    /// <see cref="_activelyTypingPeers"/>: <c>true</c> inserts and schedules
    /// a TTL auto-clear; <c>false</c> removes and cancels any pending TTL.
    /// Idempotent on rapid start/stop (a stop arriving after TTL already
    /// cleared is a no-op).
    /// </summary>
    public void IngestTypingIndicator(TypingIndicatorEvent evt)
    {
        if (evt.SenderUserId == Guid.Empty)
        {
            return;
        }

        // Match against any cached conversation that names this
        // sender as PeerUserId. We don't gate inserts on it being
        // the currently-selected conversation — a peer typing in a
        // background conversation should still surface the badge
        // when the operator switches over.
        var matched = _byConversation.Values.Any(c => c.PeerUserId == evt.SenderUserId);
        if (!matched)
        {
            return;
        }

        if (evt.IsTyping)
        {
            _activelyTypingPeers.Add(evt.SenderUserId);

            // Reset the receiver-side TTL. Replace any existing
            // CTS so the clock restarts on each heartbeat.
            if (_peerTypingExpiry.TryGetValue(evt.SenderUserId, out var oldCts))
            {
                // The old delay is cancelled so its expiry cannot clear the indicator in the
                // middle of the new TTL window.
                oldCts.Cancel();
                oldCts.Dispose();
            }

            var cts = new CancellationTokenSource();
            _peerTypingExpiry[evt.SenderUserId] = cts;
            _ = ExpirePeerTypingAfterAsync(evt.SenderUserId, PeerTypingTtl, cts.Token);

            OnChanged?.Invoke();
        }
        else
        {
            if (_activelyTypingPeers.Remove(evt.SenderUserId))
            {
                if (_peerTypingExpiry.Remove(evt.SenderUserId, out var cts))
                {
                    cts.Cancel();
                    cts.Dispose();
                }
                OnChanged?.Invoke();
            }
        }
    }

    private async Task ExpirePeerTypingAfterAsync(Guid senderUserId, TimeSpan ttl, CancellationToken ct)
    {
        try
        {
            // Task.Delay throws on cancellation, and catching that turns a refresh or stop into a
            // quiet exit.
            await Task.Delay(ttl, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return; // Refreshed by a fresh typing_start or removed by a typing_stop
        }

        // A stale timer that slipped past cancellation only acts if the peer is still marked as
        // typing. This can race with a fresh start in the same moment.
        if (_activelyTypingPeers.Remove(senderUserId))
        {
            _peerTypingExpiry.Remove(senderUserId);
            OnChanged?.Invoke();
        }
    }

    /// <summary>
    /// Sender-side heartbeat — called on every composer keystroke.
    /// Throttled at <see cref="ComposerHeartbeatInterval"/> so high-rate
    /// typing doesn't spam the wire; the trailing idle-stop timer reset
    /// happens unconditionally.
    /// </summary>
    public async Task NotifyComposerActivityAsync(Guid conversationId, CancellationToken ct = default)
    {
        if (_hub is null) { return; }
        if (_hub.IsReadOnly) { return; }
        if (!_byConversation.TryGetValue(conversationId, out var conv)) { return; }
        if (conv.PeerUserId is not { } peerUserId || peerUserId == Guid.Empty) { return; }

        var now = DateTime.UtcNow;
        if (_outboundTyping.TryGetValue(conversationId, out var state))
        {
            // Heartbeats are throttled to one every 4 s, under the peer's 6 s TTL. For example,
            // keystrokes at 0, 1, 3 and 5 s send frames only at 0 and 5 s.
            if (now - state.LastSentAt >= ComposerHeartbeatInterval)
            {
                state.LastSentAt = now;
                // The idle timer is reset before the await, so a slow send cannot let the timer
                // fire during it.
                ResetIdleStop(state, conversationId, peerUserId);
                await _hub.SendTypingIndicatorAsync(peerUserId, isTyping: true, isGroup: false, ct)
                    .ConfigureAwait(false);
            }
            else
            {
                ResetIdleStop(state, conversationId, peerUserId);
            }
        }
        else
        {
            // The first keystroke always sends typing_start right away, with no throttle.
            state = new OutboundTypingState { LastSentAt = now };
            _outboundTyping[conversationId] = state;
            ResetIdleStop(state, conversationId, peerUserId);
            await _hub.SendTypingIndicatorAsync(peerUserId, isTyping: true, isGroup: false, ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sender-side stop — cancels the heartbeat state and emits one
    /// <c>typing_stop</c> frame so the peer drops the indicator without
    /// waiting for the receiver-side timer.
    /// </summary>
    public async Task StopComposerTypingAsync(Guid conversationId, CancellationToken ct = default)
    {
        if (_hub is null) { return; }
        if (_hub.IsReadOnly) { return; }
        if (!_byConversation.TryGetValue(conversationId, out var conv)) { return; }
        if (conv.PeerUserId is not { } peerUserId || peerUserId == Guid.Empty) { return; }

        // A stop frame is sent only if a start was recorded. Calling this with no active typing
        // state sends nothing.
        if (_outboundTyping.Remove(conversationId, out var state))
        {
            state.IdleCts?.Cancel();
            state.IdleCts?.Dispose();
            await _hub.SendTypingIndicatorAsync(peerUserId, isTyping: false, isGroup: false, ct)
                .ConfigureAwait(false);
        }
    }

    private void ResetIdleStop(OutboundTypingState state, Guid conversationId, Guid peerUserId)
    {
        state.IdleCts?.Cancel();
        state.IdleCts?.Dispose();
        var cts = new CancellationTokenSource();
        state.IdleCts = cts;
        _ = AutoStopAfterIdleAsync(conversationId, peerUserId, ComposerIdleStop, cts.Token);
    }

    private async Task AutoStopAfterIdleAsync(Guid conversationId, Guid peerUserId, TimeSpan idle, CancellationToken ct)
    {
        try
        {
            await Task.Delay(idle, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Idle expired — emit typing_stop, then forget the heartbeat
        // state so the next keystroke kicks a fresh typing_start.
        if (_outboundTyping.Remove(conversationId, out _))
        {
            if (_hub is { IsReadOnly: false })
            {
                try
                {
                    // CancellationToken.None is used because the caller's token belongs to an
                    // earlier keystroke and may have been cancelled long ago.
                    await _hub.SendTypingIndicatorAsync(peerUserId, isTyping: false, isGroup: false, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Auto-stop typing indicator failed for conversation {ConversationId}", conversationId);
                }
            }
        }
    }

    /// <summary>
    /// This is a mutable class, not a record, so heartbeat timing and the idle source are updated
    /// in place through the reference held in the map.
    /// </summary>
    private sealed class OutboundTypingState
    {
        public DateTime LastSentAt;
        public CancellationTokenSource? IdleCts;
    }
}
