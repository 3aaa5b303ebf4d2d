using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SelviVia.Core.Dtos;
using SelviVia.Crypto.Server;
using SelviVia.Crypto.Stores;

namespace SelviVia.Crypto.Sessions;

/// <summary>
/// X3DH handshakes and Double Ratchet sessions with peer devices, kept in the session store.
/// </summary>
public sealed class SignalSessionManager : IDisposable
{
    /// <summary>A signed prekey older than this is replaced at registration.</summary>
    private static readonly TimeSpan SignedPrekeyLifetime = TimeSpan.FromDays(30);

    /// <summary>One-time prekeys sent with each registration and the size of a top-up.</summary>
    private const int OneTimePrekeyBatch = 20;

    /// <summary>The server's pool is topped up when it holds fewer than this.</summary>
    private const int OneTimePrekeyLowWater = 10;

    /// <summary>Most message keys one incoming message may skip over.</summary>
    private const int MaxSkip = 1000;

    /// <summary>Most skipped message keys kept per session; the oldest go first.</summary>
    private const int MaxStoredSkipped = 2000;

    private const string X3dhInfo = "selvivia.x3dh.v1";
    private const string RatchetInfo = "selvivia.ratchet.v1";
    private const string MessageInfo = "selvivia.message.v1";

    private readonly WasmIdentityKeyStore _identity;
    private readonly WasmPreKeyStore _prekeys;
    private readonly WasmSessionStore _sessions;
    private readonly WasmIdentityTrustStore _trust;
    private readonly IChatKeyServerClient _server;
    private readonly ILogger<SignalSessionManager> _logger;
    private readonly object _sync = new();

    /// <summary>Set for a non-mutating view: private copies of the sessions, never written back.</summary>
    private readonly Dictionary<Guid, SessionState>? _view;

    /// <summary>Creates the live manager over the four stores.</summary>
    public SignalSessionManager(
        WasmIdentityKeyStore identity,
        WasmPreKeyStore prekeys,
        WasmSessionStore sessions,
        WasmIdentityTrustStore trust,
        IChatKeyServerClient server,
        ILogger<SignalSessionManager> logger)
    {
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _prekeys = prekeys ?? throw new ArgumentNullException(nameof(prekeys));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _trust = trust ?? throw new ArgumentNullException(nameof(trust));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    private SignalSessionManager(SignalSessionManager live, Dictionary<Guid, SessionState> view)
        : this(live._identity, live._prekeys, live._sessions, live._trust, live._server, live._logger)
    {
        _view = view;
    }

    /// <summary>True when a session with the peer device exists.</summary>
    public bool HasSession(Guid peerDeviceId)
    {
        lock (_sync) return GetSession(peerDeviceId) is not null;
    }

    /// <summary>
    /// Fetches the peer's key bundle, verifies it, runs X3DH as initiator and stores the new session.
    /// Throws <see cref="InvalidOperationException"/> ("No key bundle …") when the peer has published none.
    /// </summary>
    public async Task<X3dhInitialMessage> InitiateSessionAsync(Guid peerDeviceId, CancellationToken ct = default)
    {
        ThrowIfView();
        await LoadAsync(ct).ConfigureAwait(false);
        var bundle = await _server.GetKeyBundleAsync(peerDeviceId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"No key bundle published for device {peerDeviceId}.");
        if (bundle.DeviceId != peerDeviceId)
            throw new CryptographicException($"The key bundle returned for device {peerDeviceId} belongs to device {bundle.DeviceId}.");

        var peerEd = Decode(bundle.IdentityKeyEd25519);
        var peerX = Decode(bundle.IdentityKeyX25519);
        var spk = Decode(bundle.SignedPrekeyPublic);
        CheckIdentityBinding(peerEd, peerX);
        if (!Primitives.Ed25519Verify(peerEd, spk, Decode(bundle.SignedPrekeySignature)))
            throw new CryptographicException($"The signed prekey of device {peerDeviceId} has an invalid signature.");
        CheckTrusted(peerDeviceId, bundle.IdentityKeyEd25519);
        var opk = bundle.OneTimePrekey is { } o ? Decode(o.PublicKey) : null;

        var me = _identity.Current;
        var ephemeral = Primitives.RandomBytes(Primitives.KeySize);
        var secret = DeriveSharedSecret(
            Primitives.X25519(me.X25519Private, spk),
            Primitives.X25519(ephemeral, peerX),
            Primitives.X25519(ephemeral, spk),
            opk is null ? null : Primitives.X25519(ephemeral, opk));

        var ratchet = Primitives.RandomBytes(Primitives.KeySize);
        var (rootKey, sendChain) = RootStep(secret, Primitives.X25519(ratchet, spk));
        var state = new SessionState
        {
            RootKey = rootKey,
            SendChainKey = sendChain,
            SendRatchetPrivate = ratchet,
            SendRatchetPublic = Primitives.X25519Public(ratchet),
            ReceiveRatchetPublic = spk,
            AssociatedData = [.. me.Ed25519Public, .. peerEd],
        };
        lock (_sync) _sessions.Put(peerDeviceId, state);
        _trust.Remember(peerDeviceId, bundle.IdentityKeyEd25519);
        _logger.LogDebug("Initiated session with {PeerDeviceId} (spk={SpkId}, opk={OpkId}).", peerDeviceId, bundle.SignedPrekeyId, bundle.OneTimePrekey?.Id);

        return new X3dhInitialMessage(
            Convert.ToBase64String(me.Ed25519Public),
            Convert.ToBase64String(me.X25519Public),
            Convert.ToBase64String(Primitives.X25519Public(ephemeral)),
            bundle.SignedPrekeyId,
            bundle.OneTimePrekey?.Id,
            me.RegistrationId);
    }

    /// <summary>Forgets the session with the peer device, so the next send to it starts a new one.</summary>
    public void ForgetSession(Guid peerDeviceId)
    {
        ThrowIfView();
        lock (_sync) _sessions.Remove(peerDeviceId);
    }

    /// <summary>Runs X3DH as responder for <paramref name="init"/>, consuming the one-time prekey it names, and stores the session.</summary>
    public async Task AcceptSessionAsync(Guid senderDeviceId, X3dhInitialMessage init, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(init);
        ThrowIfView();
        await LoadAsync(ct).ConfigureAwait(false);

        var peerEd = Decode(init.IdentityKeyEd25519);
        var peerX = Decode(init.IdentityKeyX25519);
        var ephemeral = Decode(init.EphemeralKey);
        CheckIdentityBinding(peerEd, peerX);
        CheckTrusted(senderDeviceId, init.IdentityKeyEd25519);

        var spk = _prekeys.FindSignedPrekey(init.SignedPrekeyId)
            ?? throw new InvalidOperationException($"Signed prekey {init.SignedPrekeyId} is not held by this device.");
        byte[]? opk = null;
        if (init.OneTimePrekeyId is { } opkId)
            opk = _prekeys.FindOneTimePrekey(opkId)
                ?? throw new InvalidOperationException($"One-time prekey {opkId} is not held by this device (already used or unknown).");

        var me = _identity.Current;
        var secret = DeriveSharedSecret(
            Primitives.X25519(spk.PrivateKey, peerX),
            Primitives.X25519(me.X25519Private, ephemeral),
            Primitives.X25519(spk.PrivateKey, ephemeral),
            opk is null ? null : Primitives.X25519(opk, ephemeral));

        var state = new SessionState
        {
            RootKey = secret,
            SendRatchetPrivate = (byte[])spk.PrivateKey.Clone(),
            SendRatchetPublic = (byte[])spk.PublicKey.Clone(),
            AssociatedData = [.. peerEd, .. me.Ed25519Public],
        };
        lock (_sync) _sessions.Put(senderDeviceId, state);
        if (init.OneTimePrekeyId is { } used) _prekeys.RemoveOneTimePrekey(used);
        _trust.Remember(senderDeviceId, init.IdentityKeyEd25519);
        _logger.LogDebug("Accepted session from {SenderDeviceId} (spk={SpkId}, opk={OpkId}).", senderDeviceId, init.SignedPrekeyId, init.OneTimePrekeyId);
    }

    /// <summary>
    /// Encrypts for the peer's session, advancing the sending chain; returns the base64 ciphertext and the
    /// header JSON (ratchet key, previous chain length, message number), which is authenticated with it.
    /// </summary>
    public (string CiphertextBase64, string HeaderJson) EncryptMessage(Guid peerDeviceId, string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        lock (_sync)
        {
            var state = GetSession(peerDeviceId)
                ?? throw new InvalidOperationException($"No session with device {peerDeviceId}.");
            if (state.SendChainKey is null)
                throw new InvalidOperationException($"The session with device {peerDeviceId} cannot send until it has received a message.");

            var (chainKey, messageKey) = ChainStep(state.SendChainKey);
            var header = JsonSerializer.Serialize(new RatchetHeader(
                Convert.ToBase64String(state.SendRatchetPublic), state.PreviousSendCount, state.SendCount));
            var ciphertext = Seal(messageKey, state.AssociatedData, header, Encoding.UTF8.GetBytes(plaintext));
            state.SendChainKey = chainKey;
            state.SendCount++;
            SaveSession(peerDeviceId, state);
            return (Convert.ToBase64String(ciphertext), header);
        }
    }

    /// <summary>
    /// Decrypts a message from the sender's session, also when messages arrive out of order, and stores the
    /// advanced state. No session gives <see cref="InvalidOperationException"/>; a changed message throws
    /// <see cref="CryptographicException"/> and leaves the session as it was.
    /// </summary>
    public async Task<string> DecryptMessageAsync(Guid senderDeviceId, string encryptedPayload, string ratchetHeader, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(encryptedPayload);
        ArgumentNullException.ThrowIfNull(ratchetHeader);
        if (_view is null) await _sessions.EnsureLoadedAsync(ct).ConfigureAwait(false);
        lock (_sync)
        {
            var live = GetSession(senderDeviceId)
                ?? throw new InvalidOperationException($"No session with device {senderDeviceId}.");
            var header = ParseHeader(ratchetHeader);
            var ciphertext = Decode(encryptedPayload);
            var state = live.Clone();
            var plaintext = Decrypt(state, header, ratchetHeader, ciphertext);
            SaveSession(senderDeviceId, state);
            return plaintext;
        }
    }

    /// <summary>
    /// Publishes this device's key bundle: makes the identity if missing, a new signed prekey when there is
    /// none or it is older than 30 days, and a batch of one-time prekeys; then tops up the server's one-time
    /// prekey pool when it runs low.
    /// </summary>
    public async Task RegisterKeyBundleAsync(Guid deviceId, CancellationToken ct = default)
    {
        ThrowIfView();
        await LoadAsync(ct).ConfigureAwait(false);
        var me = _identity.Current;
        var spk = _prekeys.GetCurrentSignedPrekey();
        if (spk is null || DateTime.UtcNow - spk.CreatedAt > SignedPrekeyLifetime)
            spk = _prekeys.RotateSignedPrekey(me.Sign);
        var opks = _prekeys.GenerateOneTimePrekeys(OneTimePrekeyBatch);
        // The private halves must be durable before the public halves are published.
        await _identity.FlushAsync(ct).ConfigureAwait(false);
        await _prekeys.FlushAsync(ct).ConfigureAwait(false);

        await _server.RegisterKeyBundleAsync(new RegisterChatKeyBundleRequest(
            deviceId,
            me.RegistrationId,
            Convert.ToBase64String(me.Ed25519Public),
            Convert.ToBase64String(me.X25519Public),
            spk.Id,
            Convert.ToBase64String(spk.PublicKey),
            Convert.ToBase64String(spk.Signature),
            opks.Select(k => new OneTimePrekeyDto(k.Id, Convert.ToBase64String(k.PublicKey))).ToList()), ct).ConfigureAwait(false);

        var onServer = await _server.GetOneTimePrekeyCountAsync(deviceId, ct).ConfigureAwait(false);
        if (onServer >= OneTimePrekeyLowWater) return;
        var batch = _prekeys.GenerateOneTimePrekeys(OneTimePrekeyBatch - onServer);
        await _prekeys.FlushAsync(ct).ConfigureAwait(false);
        await _server.UploadPrekeysAsync(
            deviceId,
            batch.Select(k => k.Id).ToList(),
            batch.Select(k => Convert.ToBase64String(k.PublicKey)).ToList(),
            ct).ConfigureAwait(false);
        _logger.LogInformation("Uploaded {Count} one-time prekeys for {DeviceId} (server had {OnServer}).", batch.Count, deviceId, onServer);
    }

    /// <summary>
    /// A manager over copies of the current sessions that decrypts without changing the live sessions or
    /// the stores; it cannot start, accept or register sessions.
    /// </summary>
    public SignalSessionManager CreateNonMutatingView()
    {
        lock (_sync) return new SignalSessionManager(this, _view is null ? _sessions.CloneAll() : _view.ToDictionary(p => p.Key, p => p.Value.Clone()));
    }

    /// <summary>Releases a view's session copies; the live manager holds nothing to release.</summary>
    public void Dispose()
    {
        if (_view is null) return;
        lock (_sync)
        {
            foreach (var state in _view.Values)
            {
                CryptographicOperations.ZeroMemory(state.RootKey);
                CryptographicOperations.ZeroMemory(state.SendRatchetPrivate);
            }
            _view.Clear();
        }
    }

    private SessionState? GetSession(Guid peer) => _view is null ? _sessions.Get(peer) : _view.GetValueOrDefault(peer);

    private void SaveSession(Guid peer, SessionState state)
    {
        if (_view is null) _sessions.Put(peer, state);
        else _view[peer] = state;
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        await _identity.EnsureLoadedAsync(ct).ConfigureAwait(false);
        await _prekeys.EnsureLoadedAsync(ct).ConfigureAwait(false);
        await _sessions.EnsureLoadedAsync(ct).ConfigureAwait(false);
        await _trust.EnsureLoadedAsync(ct).ConfigureAwait(false);
    }

    private void ThrowIfView()
    {
        if (_view is not null) throw new InvalidOperationException("A non-mutating session view cannot change sessions or keys.");
    }

    private void CheckTrusted(Guid peer, string identityKeyEd25519)
    {
        if (_trust.IsTrusted(peer, identityKeyEd25519)) return;
        _logger.LogWarning("Identity key of device {PeerDeviceId} differs from the one first seen; refusing the session.", peer);
        throw new CryptographicException($"The identity key of device {peer} has changed since it was first seen.");
    }

    /// <summary>The X25519 identity key must be the one that shares the Ed25519 key's scalar.</summary>
    private static void CheckIdentityBinding(byte[] ed25519, byte[] x25519)
    {
        if (Primitives.X25519PublicFromEd25519(ed25519) is not { } expected || !CryptographicOperations.FixedTimeEquals(expected, x25519))
            throw new CryptographicException("The X25519 identity key does not belong to the Ed25519 identity key.");
    }

    private static byte[] DeriveSharedSecret(byte[] dh1, byte[] dh2, byte[] dh3, byte[]? dh4)
    {
        byte[] ikm = [.. Enumerable.Repeat((byte)0xFF, Primitives.KeySize), .. dh1, .. dh2, .. dh3, .. dh4 ?? []];
        return Primitives.Hkdf(ikm, new byte[Primitives.KeySize], X3dhInfo, Primitives.KeySize);
    }

    private static (byte[] RootKey, byte[] ChainKey) RootStep(byte[] rootKey, byte[] dhOutput)
    {
        var output = Primitives.Hkdf(dhOutput, rootKey, RatchetInfo, 2 * Primitives.KeySize);
        return (output[..Primitives.KeySize], output[Primitives.KeySize..]);
    }

    private static (byte[] ChainKey, byte[] MessageKey) ChainStep(byte[] chainKey)
        => (Primitives.HmacSha256(chainKey, [0x02]), Primitives.HmacSha256(chainKey, [0x01]));

    private static byte[] Seal(byte[] messageKey, byte[] associatedData, string header, byte[] plaintext)
    {
        var (key, nonce) = MessageCipherKeys(messageKey);
        return Primitives.GcmEncrypt(key, nonce, plaintext, [.. associatedData, .. Encoding.UTF8.GetBytes(header)]);
    }

    private static string Open(byte[] messageKey, byte[] associatedData, string header, byte[] ciphertext)
    {
        var (key, nonce) = MessageCipherKeys(messageKey);
        try
        {
            var plaintext = Primitives.GcmDecrypt(key, nonce, ciphertext, 0, ciphertext.Length, [.. associatedData, .. Encoding.UTF8.GetBytes(header)]);
            return Encoding.UTF8.GetString(plaintext);
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException ex)
        {
            throw new CryptographicException("The message failed authentication.", ex);
        }
    }

    /// <summary>Each message key is used once, so a nonce derived from it is safe.</summary>
    private static (byte[] Key, byte[] Nonce) MessageCipherKeys(byte[] messageKey)
    {
        var output = Primitives.Hkdf(messageKey, null, MessageInfo, Primitives.KeySize + Primitives.NonceSize);
        return (output[..Primitives.KeySize], output[Primitives.KeySize..]);
    }

    /// <summary>Double Ratchet receive on <paramref name="state"/> (a copy the caller keeps only on success).</summary>
    private static string Decrypt(SessionState state, RatchetHeader header, string headerJson, byte[] ciphertext)
    {
        var skippedIndex = state.Skipped.FindIndex(s => s.RatchetKey == header.Dh && s.Number == header.N);
        if (skippedIndex >= 0)
        {
            var plaintext = Open(state.Skipped[skippedIndex].MessageKey, state.AssociatedData, headerJson, ciphertext);
            state.Skipped.RemoveAt(skippedIndex);
            return plaintext;
        }

        var ratchetKey = Decode(header.Dh);
        if (state.ReceiveRatchetPublic is null || !CryptographicOperations.FixedTimeEquals(ratchetKey, state.ReceiveRatchetPublic))
        {
            SkipMessageKeys(state, header.Pn);
            state.PreviousSendCount = state.SendCount;
            state.SendCount = 0;
            state.ReceiveCount = 0;
            state.ReceiveRatchetPublic = ratchetKey;
            (state.RootKey, state.ReceiveChainKey) = RootStep(state.RootKey, Primitives.X25519(state.SendRatchetPrivate, ratchetKey));
            state.SendRatchetPrivate = Primitives.RandomBytes(Primitives.KeySize);
            state.SendRatchetPublic = Primitives.X25519Public(state.SendRatchetPrivate);
            (state.RootKey, state.SendChainKey) = RootStep(state.RootKey, Primitives.X25519(state.SendRatchetPrivate, ratchetKey));
        }
        else if (header.N < state.ReceiveCount)
        {
            throw new CryptographicException("The message was already decrypted or its key has expired.");
        }

        SkipMessageKeys(state, header.N);
        var (chainKey, messageKey) = ChainStep(state.ReceiveChainKey!);
        var result = Open(messageKey, state.AssociatedData, headerJson, ciphertext);
        state.ReceiveChainKey = chainKey;
        state.ReceiveCount++;
        return result;
    }

    /// <summary>Stores the keys of the receiving chain's messages before number <paramref name="until"/>.</summary>
    private static void SkipMessageKeys(SessionState state, int until)
    {
        if (state.ReceiveChainKey is null || state.ReceiveRatchetPublic is null) return;
        if (until - state.ReceiveCount > MaxSkip)
            throw new CryptographicException("The message skips too many earlier messages.");
        var ratchetKey = Convert.ToBase64String(state.ReceiveRatchetPublic);
        while (state.ReceiveCount < until)
        {
            var (chainKey, messageKey) = ChainStep(state.ReceiveChainKey);
            state.Skipped.Add(new SkippedMessageKey(ratchetKey, state.ReceiveCount, messageKey));
            state.ReceiveChainKey = chainKey;
            state.ReceiveCount++;
        }
        if (state.Skipped.Count > MaxStoredSkipped)
            state.Skipped.RemoveRange(0, state.Skipped.Count - MaxStoredSkipped);
    }

    private static RatchetHeader ParseHeader(string json)
    {
        RatchetHeader? header;
        try { header = JsonSerializer.Deserialize<RatchetHeader>(json); }
        catch (JsonException ex) { throw new CryptographicException("The ratchet header is not valid JSON.", ex); }
        if (header is not { Dh: not null } || header.N < 0 || header.Pn < 0)
            throw new CryptographicException("The ratchet header is incomplete.");
        return header;
    }

    private static byte[] Decode(string base64)
    {
        try { return Convert.FromBase64String(base64); }
        catch (FormatException ex) { throw new CryptographicException("A key or ciphertext is not valid base64.", ex); }
    }

    /// <summary>The message header: sender's ratchet public key, previous sending chain length, message number.</summary>
    private sealed record RatchetHeader(
        [property: JsonPropertyName("dh")] string Dh,
        [property: JsonPropertyName("pn")] int Pn,
        [property: JsonPropertyName("n")] int N);
}
