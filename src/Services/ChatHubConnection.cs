using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using SelviVia.Core;
using SelviVia.Core.Dtos;
using SelviVia.Crypto;
using SelviVia.Crypto.Sessions;

namespace SelviVia.Client.Services;

/// <summary>
/// SignalR client for the chat hub. Encrypts outbound messages with
/// <see cref="SignalSessionManager"/>, decrypts inbound. Server never sees
/// plaintext; if a user changes their password the Signal layer is unaffected.
/// </summary>
public sealed class ChatHubConnection : IAsyncDisposable
{
    private readonly IPassportTokenProvider _passport;
    private readonly ChatOptions _options;
    private readonly SignalSessionManager _sessions;
    private readonly IChatLocalDevice _provisioning;
    private readonly ILogger<ChatHubConnection> _logger;
    private readonly ChatRestClient? _restClient;

    /// <summary>
    /// JSON options shared by X3DH bundle / initial-message (de)serialisation.
    /// Camel-case to stay close to the JavaScript shape the web client emits.
    /// </summary>
    private static readonly JsonSerializerOptions X3dhJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private HubConnection? _hub;

    public event Func<DecryptedDirectMessage, Task>? OnDirectMessageReceived;
    public event Func<PeerReadEvent, Task>? OnMessageReadByPeer;
    public event Func<DecryptedGroupMessage, Task>? OnGroupMessageReceived;
    public event Func<TypingIndicatorEvent, Task>? OnTypingIndicatorReceived;

    /// <summary>
    /// Supplies the Passport access token for the SignalR handshake. Concrete
    /// implementations pull it from the host shell's token store.
    /// </summary>
    public ChatHubConnection(
        IPassportTokenProvider passport,
        ChatOptions options,
        SignalSessionManager sessions,
        IChatLocalDevice provisioning,
        ILogger<ChatHubConnection> logger,
        ChatRestClient? restClient = null)
    {
        _passport = passport;
        _options = options;
        _sessions = sessions;
        _provisioning = provisioning;
        _logger = logger;
        _restClient = restClient;
    }

    /// <summary>
    /// Single permit, so ConnectAsync bodies run one at a time.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);

    /// <summary>
    /// Tracks conversations whose history has been requested during the lifetime of this instance.
    /// </summary>
    private readonly HashSet<Guid> _historyLoaded = new();

    /// <summary>True iff the hub is currently connected and authenticated.</summary>
    public bool IsConnected => _hub?.State == HubConnectionState.Connected;

    /// <summary>True iff <see cref="ChatOptions.Mode"/> is <see cref="ChatMode.ReadOnly"/>.</summary>
    public bool IsReadOnly => _options.Mode == ChatMode.ReadOnly;

    /// <summary>
    /// Underlying Signal session manager — exposed for the ChatControl UI's
    /// trust prompts and key-rotation flows.
    /// </summary>
    public SignalSessionManager Sessions => _sessions;

    /// <summary>
    /// Connects to the hub if not already connected. No-op on subsequent calls.
    /// Returns true on success, false if the service is disabled in options
    /// or the hub URL is missing.
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.ApiBaseUrl))
            return false;

        // Fast path without the gate; the gate below re-checks because two callers can both pass
        // this test.
        if (_hub is { State: HubConnectionState.Connected })
            return true;

        // One connect attempt at a time, so the hub is built and its handlers are registered only
        // once.
        await _connectGate.WaitAsync();
        try
        {
            // Re-check under the gate in case another concurrent caller already connected.
            if (_hub is { State: HubConnectionState.Connected })
                return true;

            // Slashes are trimmed on both sides so exactly one joins the parts, for example "api/"
            // and "/chat" give "api/chat".
            var hubUrl = _options.ApiBaseUrl.TrimEnd('/') + "/" + _options.HubPath.TrimStart('/');

            // A hub left over from an earlier failed or closed attempt is reused, so its handlers
            // are not registered twice.
            if (_hub is null)
            {
                _hub = new HubConnectionBuilder()
                    .WithUrl(hubUrl, opts =>
                    {
                        // Called for every handshake, including automatic reconnects, so a
                        // refreshed token is picked up without rebuilding the hub.
                        opts.AccessTokenProvider = async () => await _passport.GetAccessTokenAsync();
                    })
                    .WithAutomaticReconnect([TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)])
                    .Build();

                _hub.Reconnected += connId =>
                {
                    _logger.LogInformation("Chat hub reconnected: {ConnectionId}", connId);
                    return Task.CompletedTask;
                };
                _hub.Closed += err =>
                {
                    _logger.LogWarning(err, "Chat hub connection closed");
                    return Task.CompletedTask;
                };

                // The hub method names and argument types must match what the server invokes; a
                // mismatch means the handler never fires.
                _hub.On<ChatMessageDto>("OnDirectMessage", HandleDirectMessageAsync);
                _hub.On<Guid, Guid, Guid?>("OnMessageRead", HandleMessageReadAsync);
                _hub.On<ChatMessageDto>("OnGroupMessage", HandleGroupMessageAsync);
                _hub.On<Guid, bool>("OnTypingIndicator", HandleTypingIndicatorAsync);
            }

            try
            {
                // A failed start leaves the built hub in place, so the next ConnectAsync retries
                // on the same instance.
                await _hub.StartAsync();
                _logger.LogInformation("Chat hub connected to {Url}", hubUrl);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to start chat hub (will not auto-retry until next ConnectAsync)");
                return false;
            }
        }
        finally
        {
            _connectGate.Release();
        }
    }

    /// <summary>
    /// Encrypts and sends a direct message. <paramref name="plaintext"/> is
    /// the local user's typed text; this method does the Signal step before
    /// the wire.
    /// </summary>
    /// <param name="peerDeviceId">Recipient's chat key bundle id (== DeviceFingerprintService.Compute output).</param>
    /// <param name="plaintext">User-readable message body.</param>
    /// <param name="senderLabel">Display label hint for the recipient (typically local username); persisted on the row.</param>
    /// <param name="clientMessageId">Optional caller-supplied optimistic-UI tracking id, echoed back in <see cref="DecryptedDirectMessage.ClientMessageId"/>. Generated locally if null.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>
    /// The <see cref="DirectSendResult"/> — the <paramref name="clientMessageId"/>
    /// the caller passed in if they passed one, otherwise a freshly-generated
    /// id, so the caller can index its optimistic bubble by it without having
    /// stashed its own copy first.
    /// </returns>
    public async Task<DirectSendResult> SendDirectMessageAsync(
        Guid peerDeviceId,
        string plaintext,
        string? senderLabel = null,
        Guid? clientMessageId = null,
        CancellationToken ct = default)
    {
        ThrowIfReadOnly();

        if (string.IsNullOrEmpty(plaintext))
            throw new ArgumentException("Plaintext cannot be empty.", nameof(plaintext));

        await _provisioning.EnsureDeviceAsync(ct).ConfigureAwait(false);
        var senderDeviceId = _provisioning.DeviceId;
        if (senderDeviceId == Guid.Empty)
            throw new InvalidOperationException(
                "Local chat device has not been provisioned yet — DeviceProvisioningService returned an empty device id.");

        // Checked before the session bootstrap and the encryption, so a send while disconnected
        // leaves session state untouched (otherwise the X3DH start is lost and a retry can't decrypt).
        if (_hub is null || _hub.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Chat hub is not connected. Call ConnectAsync() before sending.");

        // First send to a peer: bootstrap a Signal session over the wire by
        // attaching the X3DH initial message to this SendDirectMessage call.
        // Done before encryption because X3DH mutates the local root key /
        // chain key, which the encrypt step reads.
        string? x3dhInitialMessageJson = null;
        // The initial message is produced only when no session exists, so every later send to the
        // same peer passes a null X3DH argument to the hub.
        if (!_sessions.HasSession(peerDeviceId))
        {
            X3dhInitialMessage x3dhInit;
            try
            {
                // The filter matches on message text, so only an InvalidOperationException whose
                // message contains "No key bundle" is rewrapped; every other failure propagates
                // unchanged.
                x3dhInit = await _sessions.InitiateSessionAsync(peerDeviceId, ct).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("No key bundle"))
            {
                // Recipient hasn't published a chat key bundle (no chat sign-in).
                // Surface as a clear, friendly failure for the picker's "send failed" banner.
                _logger.LogWarning(ex, "Cannot send to {PeerDeviceId}: peer has no chat key bundle registered on the server.", peerDeviceId);
                throw new InvalidOperationException(
                    $"Peer device {peerDeviceId} has no chat key bundle registered. They must sign in to chat at least once before you can message them.", ex);
            }
            // Serialised with the same camel-case options the receiving side uses in its
            // Deserialize calls; changing the options on one side only breaks session acceptance.
            x3dhInitialMessageJson = JsonSerializer.Serialize(x3dhInit, X3dhJsonOptions);
            _logger.LogInformation("Bootstrapped new Signal session with {PeerDeviceId} via X3DH (sender={SenderDeviceId})",
                peerDeviceId, senderDeviceId);
        }

        var (encrypted, header) = EncryptForSend(peerDeviceId, plaintext);

        // The same id is sent to the hub and returned to the caller, so an optimistic bubble can
        // be matched to the echoed row.
        var resolvedClientMessageId = clientMessageId ?? Guid.NewGuid();
        var label = string.IsNullOrEmpty(senderLabel) ? "Me" : senderLabel;

        try
        {
            await _hub.SendAsync(
                "SendDirectMessage",
                senderDeviceId,
                peerDeviceId,
                encrypted,
                header,
                label,
                resolvedClientMessageId,
                x3dhInitialMessageJson,
                ct).ConfigureAwait(false);
        }
        catch when (x3dhInitialMessageJson is not null)
        {
            // The peer never got the X3DH start: forget the new session, so the next send starts again.
            _sessions.ForgetSession(peerDeviceId);
            throw;
        }

        return new DirectSendResult(resolvedClientMessageId, senderDeviceId, encrypted, header, x3dhInitialMessageJson);
    }

    /// <summary>
    /// Sends an <see cref="AttachmentDescriptor"/> as an encrypted
    /// <see cref="FilePayload">file</see> payload, with optional caption
    /// text. The caller is responsible for having already uploaded the
    /// ciphertext via the Profile service (AMS file system) and for the
    /// descriptor's ContentKey being generated by
    /// <see cref="ChatAttachmentCrypto.Encrypt"/> for that exact ciphertext.
    ///
    /// Internally this calls <see cref="SendDirectMessageAsync"/> with a
    /// payload produced by <see cref="ChatPayload.SerializeFile"/>, so the
    /// wire format is identical to any other chat message — recipients see
    /// an ordinary encrypted message and the client layer decides what to
    /// do with it on decrypt.
    /// </summary>
    public Task<DirectSendResult> SendDirectAttachmentAsync(
        Guid peerDeviceId,
        AttachmentDescriptor attachment,
        string? caption = null,
        string? senderLabel = null,
        Guid? clientMessageId = null,
        CancellationToken ct = default)
    {
        ThrowIfReadOnly();
        ArgumentNullException.ThrowIfNull(attachment);
        // A null caption keeps any caption already on the descriptor; a non-null one replaces it
        // on a copy.
        var descriptor = caption is null ? attachment : attachment with { Caption = caption };
        var plaintext = ChatPayload.SerializeFile(descriptor);
        return SendDirectMessageAsync(peerDeviceId, plaintext, senderLabel, clientMessageId, ct);
    }

    /// <summary>
    /// Encrypts and sends a message into a per-user group. The caller supplies
    /// the set of peer device ids — membership is resolved client-side via
    /// <see cref="ChatRestClient.GetUserGroupAsync(System.Guid, System.Threading.CancellationToken)"/>
    /// before calling, and is filtered to those peers who have an existing
    /// Signal session OR an X3DH initial in flight (a session bootstrap pass
    /// happens inside this method; recipients whose key bundle hasn't been
    /// fetched yet get one inline before encryption).
    ///
    /// Per-recipient failures (missing key bundle, transport error) are
    /// dropped silently from the envelope set rather than failing the whole
    /// send — mirrors the JS <c>sendGroupMessage</c>.
    /// </summary>
    /// <param name="userGroupId">Group thread id.</param>
    /// <param name="plaintext">message body; encrypted per-recipient.</param>
    /// <param name="peerDeviceIds">Recipient device ids — caller filters their own device out (sender's other devices remain).</param>
    /// <param name="senderLabel">display label hint ("Me" style).</param>
    /// <param name="clientMessageId">optimistic-UI tracking id; round-tripped to all per-recipient rows.</param>
    /// <param name="ct">cancellation token.</param>
    /// <returns>
    /// Send-summary: the resolved client message id, the sender device id,
    /// the recipients whose envelopes were sent, and any peers whose
    /// envelopes were skipped (no key bundle or transport failure).
    /// </returns>
    public async Task<GroupSendResult> SendUserGroupMessageAsync(
        Guid userGroupId,
        string plaintext,
        IReadOnlyList<Guid> peerDeviceIds,
        string? senderLabel = null,
        Guid? clientMessageId = null,
        CancellationToken ct = default)
    {
        ThrowIfReadOnly();

        if (string.IsNullOrEmpty(plaintext))
            throw new ArgumentException("Plaintext cannot be empty.", nameof(plaintext));
        ArgumentNullException.ThrowIfNull(peerDeviceIds);
        // An empty list is rejected here, whereas a non-empty list in which every peer fails
        // returns a false result instead.
        if (peerDeviceIds.Count == 0)
            throw new ArgumentException("Group send requires at least one peer device id. Caller must filter the roster, not pass an empty list.", nameof(peerDeviceIds));

        await _provisioning.EnsureDeviceAsync(ct).ConfigureAwait(false);
        var senderDeviceId = _provisioning.DeviceId;
        if (senderDeviceId == Guid.Empty)
            throw new InvalidOperationException(
                "Local chat device has not been provisioned yet — DeviceProvisioningService returned an empty device id.");

        // Reject a roster that contains the sender's own device — multi-device
        // siblings of the sender are still valid recipients (so SignalR's
        // OnGroupMessage delivers to them) but a device receiving its own
        // plaintext via ratchet decrypt would just produce a no-op.
        if (peerDeviceIds.Contains(senderDeviceId))
            throw new ArgumentException("peerDeviceIds must NOT include the sender's own current device — exclude it before calling. Sender's *other* devices that are group members should be included so multi-device sync works.", nameof(peerDeviceIds));

        // Envelopes are built before the connection check, so ratchets may advance even when the
        // send later throws for a disconnected hub; sessions bootstrapped for it are forgotten then.
        var build = await BuildGroupEnvelopesAsync(plaintext, peerDeviceIds, userGroupId, ct).ConfigureAwait(false);
        var resolvedClientMessageId = clientMessageId ?? Guid.NewGuid();
        var label = string.IsNullOrEmpty(senderLabel) ? "Me" : senderLabel;

        // With every recipient skipped, nothing goes to the hub and the result is returned with
        // its success flag false instead of throwing.
        if (build.Envelopes.Count == 0)
        {
            _logger.LogWarning("Group send aborted: no recipients reachable (group={UserGroupId}, missingPrekey={Missing}, failed={Failed})",
                userGroupId, build.MissingPrekey.Count, build.Failed.Count);
            // The connection is never checked on this path, so an unreachable roster returns
            // normally even while the hub is down.
            return new GroupSendResult(resolvedClientMessageId, senderDeviceId, [], build.MissingPrekey, build.Failed, false);
        }

        try
        {
            if (_hub is null || _hub.State != HubConnectionState.Connected)
                throw new InvalidOperationException("Chat hub is not connected. Call ConnectAsync() before sending.");

            // One hub call carries every per-recipient envelope; the client message id is shared
            // across all of them.
            await _hub.SendAsync(
                "SendUserGroupMessage",
                userGroupId,
                senderDeviceId,
                build.Envelopes,
                label,
                resolvedClientMessageId,
                ct).ConfigureAwait(false);
        }
        catch
        {
            // Peers bootstrapped for this send never got their X3DH start: forget those sessions,
            // so the next send starts them again.
            foreach (var envelope in build.Envelopes.Where(e => e.X3dhInitialMessageJson is not null))
                _sessions.ForgetSession(envelope.RecipientDeviceId);
            throw;
        }

        // Only recipients that got an envelope count as delivered; missing-prekey and failed peers
        // are reported separately.
        var delivered = build.Envelopes.Select(e => e.RecipientDeviceId).ToList();

        return new GroupSendResult(resolvedClientMessageId, senderDeviceId, delivered, build.MissingPrekey, build.Failed, true);
    }

    /// <summary>
    /// Encrypts <paramref name="plaintext"/> once per recipient device using
    /// each recipient's pairwise Double-Ratchet session, bootstrapping new
    /// sessions via X3DH along the way.
    ///
    /// Recipients who fail (missing key bundle, transport error) are
    /// reported via <see cref="GroupEnvelopeBuildResult.MissingPrekey"/>/<see cref="GroupEnvelopeBuildResult.Failed"/>
    /// rather than aborting the whole send. X3DH initials are attached only
    /// to the first envelope per recipient (i.e. only on a session that
    /// hasn't been bootstrapped yet).
    /// </summary>
    internal async Task<GroupEnvelopeBuildResult> BuildGroupEnvelopesAsync(string plaintext, IReadOnlyList<Guid> peerDeviceIds, Guid userGroupId, CancellationToken ct = default)
    {
        var envelopes = new List<GroupRecipientEnvelope>(peerDeviceIds.Count);
        var missing = new List<Guid>();
        var failed = new List<Guid>();

        foreach (var peer in peerDeviceIds)
        {
            // Checked per peer, so cancellation can stop the loop part-way, after earlier peers'
            // ratchets have already advanced.
            ct.ThrowIfCancellationRequested();

            string? x3dhInitialMessageJson = null;
            // Each peer is bootstrapped independently; one peer's failure does not stop the
            // others.
            if (!_sessions.HasSession(peer))
            {
                try
                {
                    var x3dhInit = await _sessions.InitiateSessionAsync(peer, ct).ConfigureAwait(false);
                    x3dhInitialMessageJson = JsonSerializer.Serialize(x3dhInit, X3dhJsonOptions);
                    _logger.LogInformation("Bootstrapped new Signal session with group peer {PeerDeviceId} (group={UserGroupId})", peer, userGroupId);
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("No key bundle"))
                {
                    _logger.LogWarning(ex, "Group send to {PeerDeviceId} skipped: peer has no chat key bundle (group={UserGroupId}). They must sign in to chat at least once before they can receive group messages.", peer, userGroupId);
                    missing.Add(peer);
                    // continue skips encryption, so a peer without a key bundle never gets an
                    // envelope and is listed only in the missing list.
                    continue;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Group X3DH bootstrap failed for {PeerDeviceId} (group={UserGroupId}); recipient dropped from envelope.", peer, userGroupId);
                    failed.Add(peer);
                    // Any other bootstrap failure is recorded as failed, not missing, which is how
                    // the caller tells the two apart.
                    continue;
                }
            }

            try
            {
                var (encrypted, header) = EncryptForSend(peer, plaintext);
                // The X3DH JSON is non-null only for peers bootstrapped in this call, so only
                // their envelope carries it.
                envelopes.Add(new GroupRecipientEnvelope(peer, encrypted, header, x3dhInitialMessageJson));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Group encrypt failed for {PeerDeviceId} (group={UserGroupId}); recipient dropped from envelope.", peer, userGroupId);
                failed.Add(peer);
            }
        }

        return new GroupEnvelopeBuildResult(envelopes, missing, failed);
    }

    /// <summary>
    /// Encrypts <paramref name="plaintext"/> for the peer's existing Signal
    /// session. Exposed for tests; real callers should use
    /// <see cref="SendDirectMessageAsync"/>, which is responsible for the
    /// initial X3DH bootstrap when no session exists yet.
    /// </summary>
    internal (string CiphertextBase64, string HeaderJson) EncryptForSend(Guid peerDeviceId, string plaintext)
        => _sessions.EncryptMessage(peerDeviceId, plaintext);

    /// <summary>
    /// Processes an incoming <c>OnDirectMessage</c> from the hub. Rows sent
    /// by the local device are surfaced as local echoes without decrypting.
    /// Decrypt failures (no session, X3DH init failures) are logged at warning
    /// and not surfaced to subscribers.
    /// </summary>
    internal async Task DispatchIncomingAsync(ChatMessageDto dto, CancellationToken ct = default)
    {
        var ourDeviceId = _provisioning.DeviceId;
        // The check requires a provisioned id; with an empty local id, nothing is treated as a
        // local echo.
        if (ourDeviceId != Guid.Empty && dto.SenderDeviceId == ourDeviceId)
        {
            // Multi-device fan-out: this is OUR own outgoing row arriving from
            // another of our devices. Don't pretend it's encrypted-to-us — we
            // didn't have a session with our own device id when we sent it.
            // Surface a synthesized DecryptedDirectMessage marked IsLocalEcho
            // with empty plaintext; the subscriber updates its local view of
            // the conversation (so siblings render it, not replace) without
            // double-receiving the same bubble.
            var echoed = new DecryptedDirectMessage(
                dto.Id,
                dto.ConversationId,
                dto.SenderDeviceId,
                dto.RecipientDeviceId,
                dto.SenderLabel,
                Plaintext: null,
                dto.SentAt,
                dto.ClientMessageId,
                IsLocalEcho: true,
                Attachment: null);
            await RaiseAsync(echoed).ConfigureAwait(false);
            return;
        }

        // Bootstrap a fresh session on first inbound from this sender: peer
        // ships an X3DH initial alongside their first ciphertext so we can
        // decrypt without a second round-trip.
        if (dto.X3dhInitialMessageJson is not null && !_sessions.HasSession(dto.SenderDeviceId))
        {
            try
            {
                // A JSON literal null becomes an exception here so it follows the same drop path
                // as malformed JSON.
                var x3dhInit = JsonSerializer.Deserialize<X3dhInitialMessage>(dto.X3dhInitialMessageJson, X3dhJsonOptions)
                    ?? throw new InvalidOperationException("X3dhInitialMessageJson deserialised to null.");
                await _sessions.AcceptSessionAsync(dto.SenderDeviceId, x3dhInit, ct).ConfigureAwait(false);
                _logger.LogInformation("Accepted inbound X3DH session from {SenderDeviceId} for message {MessageId}",
                    dto.SenderDeviceId, dto.Id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to accept X3DH initial message from {SenderDeviceId} for message {MessageId} — dropping.",
                    dto.SenderDeviceId, dto.Id);
                // A failed bootstrap drops the message without trying to decrypt it, since no
                // session can exist to decrypt with.
                return;
            }
        }

        string? rawPlaintext = null;
        try
        {
            // Runs whether or not a bootstrap just happened; a message with no X3DH data and no
            // session ends in the InvalidOperationException branch.
            rawPlaintext = await _sessions.DecryptMessageAsync(
                dto.SenderDeviceId,
                dto.EncryptedPayload,
                dto.RatchetHeader,
                ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            // Any InvalidOperationException lands here, and the log text assumes it means a
            // missing session.
            _logger.LogWarning(ex,
                "Dropped incoming chat message {MessageId} from {SenderDeviceId}: no session established and no inline X3DH bootstrap.",
                dto.Id, dto.SenderDeviceId);
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to decrypt incoming chat message {MessageId} from {SenderDeviceId}",
                dto.Id, dto.SenderDeviceId);
            return;
        }

        await RaiseAsync(BuildDecryptedDirect(dto, rawPlaintext, isLocalEcho: false)).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses the wrapper inside <paramref name="rawPlaintext"/> (if any)
    /// and surfaces the right shape on <see cref="DecryptedDirectMessage"/>:
    /// <list type="bullet">
    ///   <item>Plain text → <c>MessageText</c> = body, <c>Attachment</c> = null.</item>
    ///   <item>File → <c>MessageText</c> = caption (possibly null), <c>Attachment</c> = descriptor.</item>
    ///   <item>Null/bareword → fallback shape — <c>MessageText</c> = the raw plaintext.</item>
    /// </list>
    /// </summary>
    private static DecryptedDirectMessage BuildDecryptedDirect(ChatMessageDto dto, string? rawPlaintext, bool isLocalEcho)
    {
        var messageText = rawPlaintext;
        AttachmentDescriptor? attachment = null;

        if (rawPlaintext is not null)
        {
            switch (ChatPayload.Parse(rawPlaintext))
            {
                case FilePayload file:
                    messageText = file.Caption;
                    attachment = file.Attachment;
                    break;
                case TextPayload text:
                    messageText = text.Body;
                    break;
                default:
                    // Unrecognised wrapper: surface the raw text verbatim
                    // rather than drop it.
                    messageText = rawPlaintext;
                    break;
            }
        }

        return new DecryptedDirectMessage(
            dto.Id,
            dto.ConversationId,
            dto.SenderDeviceId,
            dto.RecipientDeviceId,
            dto.SenderLabel,
            messageText,
            dto.SentAt,
            dto.ClientMessageId,
            isLocalEcho,
            attachment);
    }

    private Task HandleDirectMessageAsync(ChatMessageDto dto)
        => DispatchIncomingAsync(dto);

    /// <summary>
    /// Processes an incoming <c>OnGroupMessage</c> from the hub. Wire-layer
    /// behaviour mirrors <see cref="DispatchIncomingAsync"/> — drop if we
    /// can't decrypt — except the result is emitted on
    /// <see cref="OnGroupMessageReceived"/> rather than
    /// <see cref="OnDirectMessageReceived"/> so the dispatcher in
    /// ChatControl can route to the right thread/unread bullet.
    /// The server doesn't decrypt; we do locally for our device.
    /// </summary>
    internal async Task DispatchIncomingGroupAsync(ChatMessageDto dto, CancellationToken ct = default)
    {
        if (dto.X3dhInitialMessageJson is not null && !_sessions.HasSession(dto.SenderDeviceId))
        {
            try
            {
                var x3dhInit = JsonSerializer.Deserialize<X3dhInitialMessage>(dto.X3dhInitialMessageJson, X3dhJsonOptions)
                    ?? throw new InvalidOperationException("X3dhInitialMessageJson deserialised to null.");
                await _sessions.AcceptSessionAsync(dto.SenderDeviceId, x3dhInit, ct).ConfigureAwait(false);
                _logger.LogInformation("Accepted inbound group X3DH session from {SenderDeviceId} for message {MessageId} (group={UserGroupId})",
                    dto.SenderDeviceId, dto.Id, dto.UserGroupId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to accept group X3DH initial message from {SenderDeviceId} for message {MessageId} (group={UserGroupId}) — dropping.",
                    dto.SenderDeviceId, dto.Id, dto.UserGroupId);
                return;
            }
        }

        string? plaintext = null;
        try
        {
            plaintext = await _sessions.DecryptMessageAsync(
                dto.SenderDeviceId,
                dto.EncryptedPayload,
                dto.RatchetHeader,
                ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex,
                "Dropped incoming group message {MessageId} from {SenderDeviceId} (group={UserGroupId}): no session established and no inline X3DH bootstrap.",
                dto.Id, dto.SenderDeviceId, dto.UserGroupId);
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to decrypt incoming group message {MessageId} from {SenderDeviceId} (group={UserGroupId})",
                dto.Id, dto.SenderDeviceId, dto.UserGroupId);
            return;
        }

        // The group id is checked only after decryption, so a message dropped here has still been
        // run through the session.
        if (dto.UserGroupId is not { } groupId)
        {
            _logger.LogWarning("Received OnGroupMessage for {MessageId} but UserGroupId is null — dropping.", dto.Id);
            return;
        }

        await RaiseGroupAsync(new DecryptedGroupMessage(
            dto.Id,
            groupId,
            dto.ConversationId,
            dto.SenderDeviceId,
            dto.RecipientDeviceId,
            dto.SenderLabel,
            plaintext,
            dto.SentAt,
            dto.ClientMessageId)).ConfigureAwait(false);
    }

    private Task HandleGroupMessageAsync(ChatMessageDto dto)
        => DispatchIncomingGroupAsync(dto);

    private async Task RaiseGroupAsync(DecryptedGroupMessage msg)
    {
        // The delegate is copied to a local first so a concurrent unsubscribe cannot null it
        // between the check and the loop.
        var subscribers = OnGroupMessageReceived;
        if (subscribers is null) return;
        // Each subscriber is awaited in turn and its exception is logged, so one failing handler
        // does not stop later ones or reach the hub callback.
        foreach (var sub in subscribers.GetInvocationList().Cast<Func<DecryptedGroupMessage, Task>>())
        {
            try { await sub(msg).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "OnGroupMessageReceived subscriber threw for message {MessageId} (group={UserGroupId})", msg.MessageId, msg.UserGroupId); }
        }
    }

    /// <summary>
    /// Processes an incoming <c>OnMessageRead</c> hub event. Self-echo
    /// suppression: events whose <c>readerDeviceId</c> is this device are
    /// dropped so our own read marks aren't forwarded to subscribers.
    /// <i>Peer</i> events carry a different <c>readerDeviceId</c> and pass through.
    /// </summary>
    internal async Task HandleMessageReadAsync(Guid messageId, Guid readerDeviceId, Guid? clientMessageId)
    {
        var ourDeviceId = _provisioning.DeviceId;
        // An unprovisioned device (empty id) filters nothing, so every read event is forwarded.
        if (ourDeviceId != Guid.Empty && readerDeviceId == ourDeviceId) return;

        var subscribers = OnMessageReadByPeer;
        if (subscribers is null) return;

        var evt = new PeerReadEvent(messageId, readerDeviceId, clientMessageId);
        foreach (var sub in subscribers.GetInvocationList().Cast<Func<PeerReadEvent, Task>>())
        {
            try { await sub(evt).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "OnMessageReadByPeer subscriber threw for message {MessageId}", messageId); }
        }
    }

    /// <summary>
    /// Sends a typing-indicator beacon to the hub. Apart from the read-only
    /// guard the call never throws: a missing connection or send failure is
    /// logged at debug and the call returns successfully — the recipient's UI
    /// just won't see a typing indicator, which is a graceful degradation
    /// rather than a user-visible error.
    /// </summary>
    /// <param name="targetId">Conversation / group id (same scoping as <see cref="SendDirectMessageAsync"/>'s <c>peerDeviceId</c>).</param>
    /// <param name="isTyping"><c>true</c> for the leading "user is composing" beacon; <c>false</c> for the "stopped" beacon.</param>
    /// <param name="isGroup">Whether <paramref name="targetId"/> is a group rather than a single peer.</param>
    /// <param name="ct">cancellation token.</param>
    public async Task SendTypingIndicatorAsync(Guid targetId, bool isTyping, bool isGroup, CancellationToken ct = default)
    {
        ThrowIfReadOnly();
        // An empty target is skipped quietly, in keeping with the never-throws contract apart from
        // read-only mode.
        if (targetId == Guid.Empty)
        {
            _logger.LogDebug("SendTypingIndicatorAsync skipped: targetId is Guid.Empty.");
            return;
        }
        // A missing connection is logged at debug and returns instead of throwing, unlike the
        // message send methods.
        if (_hub is null || _hub.State != HubConnectionState.Connected)
        {
            _logger.LogDebug("SendTypingIndicatorAsync skipped for {TargetId}: hub not connected.", targetId);
            return;
        }

        try
        {
            await _hub.SendAsync("SendTypingIndicator", targetId, isTyping, isGroup, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Fire-and-forget beacon — log and swallow so the caller's typing
            // UX is unaffected by transient hub failures.
            _logger.LogDebug(ex, "SendTypingIndicatorAsync swallowed exception for {TargetId} (isTyping={IsTyping}, isGroup={IsGroup}).",
                targetId, isTyping, isGroup);
        }
    }

    /// <summary>
    /// Receives an inbound typing indicator from the hub and forwards the
    /// user-id-level event to subscribers. No self-echo filtering is done
    /// here.
    /// </summary>
    internal async Task HandleTypingIndicatorAsync(Guid senderUserId, bool isTyping)
    {
        var subscribers = OnTypingIndicatorReceived;
        if (subscribers is null) return;

        var evt = new TypingIndicatorEvent(senderUserId, isTyping);
        foreach (var sub in subscribers.GetInvocationList().Cast<Func<TypingIndicatorEvent, Task>>())
        {
            try { await sub(evt).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "OnTypingIndicatorReceived subscriber threw for sender {SenderUserId}", senderUserId); }
        }
    }

    /// <summary>
    /// History hook: lazily loads the full message history for
    /// <paramref name="conversationId"/> via REST on the FIRST select of
    /// each conversation. Idempotent — repeat selects for the same conv hit
    /// the <see cref="_historyLoaded"/> set and return <c>Array.Empty</c>
    /// without a round-trip. Returns the freshly-decrypted messages on the
    /// first call so the caller (ChatControl) can populate its UI immediately;
    /// on failure (network blip / 4xx) the conv is un-tagged so the next
    /// select retries.
    /// </summary>
    public async Task<IReadOnlyList<DecryptedDirectMessage>> LoadHistoryAsync(Guid conversationId, CancellationToken ct = default)
    {
        if (_restClient is null)
        {
            _logger.LogDebug("LoadHistoryAsync skipped for {ConversationId}: no ChatRestClient injected.", conversationId);
            return [];
        }
        // Add returns false when the id is already present, so tagging and the already-loaded test
        // are one step; the tag is set before the fetch.
        if (!_historyLoaded.Add(conversationId))
        {
            // Already loaded — cheap idempotent return.
            return [];
        }

        IReadOnlyList<ChatMessageDto> rows;
        try
        {
            // Only a fetch failure removes the tag; decrypt failures of individual rows below
            // leave it set, so skipped rows are not retried on the next select.
            rows = await _restClient.GetConversationHistoryAsync(conversationId, ct: ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Drop the tag so we retry next select instead of poisoning the
            // cache with a transient blip.
            _historyLoaded.Remove(conversationId);
            _logger.LogWarning(ex, "History fetch failed for conversation {ConversationId}; will retry on next select.", conversationId);
            return [];
        }

        var ourDeviceId = _provisioning.DeviceId;
        var decoded = new List<DecryptedDirectMessage>(rows.Count);
        // Sort defensively by send time before walking the Signal ratchet so
        // any out-of-order rows still decrypt.
        foreach (var dto in rows.OrderBy(r => r.SentAt))
        {
            // Cancellation drops the tag before it escapes, so the next select loads the history again.
            if (ct.IsCancellationRequested) _historyLoaded.Remove(conversationId);
            ct.ThrowIfCancellationRequested();

            // Our own outgoing rows aren't decrypted — surface them as local
            // echoes so the bubble list matches what the sender saw at send time.
            if (ourDeviceId != Guid.Empty && dto.SenderDeviceId == ourDeviceId)
            {
                decoded.Add(new DecryptedDirectMessage(
                    dto.Id,
                    dto.ConversationId,
                    dto.SenderDeviceId,
                    dto.RecipientDeviceId,
                    dto.SenderLabel,
                    Plaintext: null,
                    dto.SentAt,
                    dto.ClientMessageId,
                    IsLocalEcho: true,
                    Attachment: null));
                continue;
            }

            try
            {
                // The same accept-then-decrypt order as live dispatch, but any failure only skips
                // this row instead of ending the load.
                if (dto.X3dhInitialMessageJson is not null && !_sessions.HasSession(dto.SenderDeviceId))
                {
                    var x3dhInit = JsonSerializer.Deserialize<X3dhInitialMessage>(dto.X3dhInitialMessageJson, X3dhJsonOptions)
                        ?? throw new InvalidOperationException("X3dhInitialMessageJson deserialised to null.");
                    await _sessions.AcceptSessionAsync(dto.SenderDeviceId, x3dhInit, ct).ConfigureAwait(false);
                }
                var rawPlaintext = await _sessions.DecryptMessageAsync(dto.SenderDeviceId, dto.EncryptedPayload, dto.RatchetHeader, ct).ConfigureAwait(false);
                // Reuse the live-decrypt path's parser so a historical file
                // payload renders identically to a freshly-arrived one —
                // mixing Attachment with plain MessageText, no double-wrap.
                decoded.Add(BuildDecryptedDirect(dto, rawPlaintext, isLocalEcho: false));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to decrypt history row {MessageId} from {SenderDeviceId}; skipping.",
                    dto.Id, dto.SenderDeviceId);
            }
        }

        _logger.LogInformation("Loaded {DecodedCount}/{TotalCount} history rows for conversation {ConversationId}",
            decoded.Count, rows.Count, conversationId);
        return decoded;
    }

    private async Task RaiseAsync(DecryptedDirectMessage msg)
    {
        var subscribers = OnDirectMessageReceived;
        if (subscribers is null) return;
        foreach (var sub in subscribers.GetInvocationList().Cast<Func<DecryptedDirectMessage, Task>>())
        {
            try { await sub(msg).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "OnDirectMessageReceived subscriber threw for message {MessageId}", msg.MessageId); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal errors are ignored; there is nothing to recover during shutdown.
        if (_hub is not null)
        {
            try { await _hub.DisposeAsync(); }
            catch { /* shutting down */ }
            // Cleared so ConnectAsync after disposal would build a fresh hub, not restart a
            // disposed one.
            _hub = null;
        }
    }

    private void ThrowIfReadOnly()
    {
        // Every send path calls this first, so read-only mode throws before any validation,
        // provisioning or session change.
        if (_options.Mode == ChatMode.ReadOnly)
            throw new InvalidOperationException("Chat module is in read-only mode. Sending is disabled — use the history export surface.");
    }
}
