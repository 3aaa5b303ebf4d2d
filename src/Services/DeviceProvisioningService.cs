/*
 * Provisions this browser as a chat device: it loads the key stores once, keeps a persisted device
 * id, and uploads the key bundle to the backend when needed. All three public entry points
 * serialize on one semaphore and call the Locked helpers, which assume the gate is held. Hydration
 * always runs before registration, because the registration check reads the loaded signed prekey
 * and the last-registered time. The public properties mirror store contents and registration
 * state, and each hydration refreshes them.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using SelviVia.Crypto.Sessions;
using SelviVia.Crypto.Stores;

namespace SelviVia.Client.Services;

public sealed class DeviceProvisioningService : IDisposable, IChatLocalDevice
{
    /// <summary>
    /// Guid.Empty until hydration reads or creates an id; HydrateAsync alone can leave it empty on
    /// a profile that never stored one.
    /// </summary>
    public Guid DeviceId { get; private set; }
    public bool Registered { get; private set; }
    public bool BackendConfigured => _rest.IsConfigured;
    public DateTime? LastRegisteredUtc { get; private set; }
    public string? IdentityEd25519PublicBase64 { get; private set; }
    public string? IdentityX25519PublicBase64 { get; private set; }
    public uint? RegistrationId { get; private set; }
    public int PrekeyCount { get; private set; }


    private const string DeviceIdKey = "chat.deviceId";
    private const string LastRegisteredKey = "chat.lastRegisteredUtc";

    /// <summary>
    /// Age limit for the current signed prekey; a non-forced call re-registers once it is exceeded,
    /// e.g. a prekey created 31 days ago triggers registration.
    /// </summary>
    public static readonly TimeSpan SpkRotationInterval = TimeSpan.FromDays(30);

    private readonly IBrowserKv _kv;
    private readonly WasmSecretKeyProvider _secrets;
    private readonly WasmIdentityKeyStore _identityStore;
    private readonly WasmPreKeyStore _prekeyStore;
    private readonly WasmSessionStore _sessionStore;
    private readonly WasmIdentityTrustStore _trustStore;
    private readonly SignalSessionManager _sessionManager;
    private readonly ChatRestClient _rest;
    private readonly ILogger<DeviceProvisioningService> _logger;

    /// <summary>
    /// Serializes hydration and registration so two callers never interleave store loads, id
    /// creation or uploads.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after all five stores load, so an exception while loading leaves the loads to be
    /// retried on the next call.
    /// </summary>
    private bool _storesLoaded;
    private bool _disposed;

    public DeviceProvisioningService(
        IBrowserKv kv,
        WasmSecretKeyProvider secrets,
        WasmIdentityKeyStore identityStore,
        WasmPreKeyStore prekeyStore,
        WasmSessionStore sessionStore,
        WasmIdentityTrustStore trustStore,
        SignalSessionManager sessionManager,
        ChatRestClient rest,
        ILogger<DeviceProvisioningService> logger)
    {
        _kv = kv;
        _secrets = secrets;
        _identityStore = identityStore;
        _prekeyStore = prekeyStore;
        _sessionStore = sessionStore;
        _trustStore = trustStore;
        _sessionManager = sessionManager;
        _rest = rest;
        _logger = logger;
    }

    /// <summary>
    /// Idempotent: hydrates stores from local KV, generates a deviceId on first
    /// run, registers the keybundle with SilverVPN.Api when configured. Safe to
    /// call on every app startup.
    /// </summary>
    public async Task EnsureDeviceAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Allowed to create an id so that registration below never uploads under Guid.Empty.
            await HydrateLocked(ct, createDeviceIdIfMissing: true).ConfigureAwait(false);
            await MaybeRegisterLocked(force: false, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task HydrateAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Read-only probe: it never mints or writes a device id.
            await HydrateLocked(ct, createDeviceIdIfMissing: false).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Re-uploads the public bundle. Use when keys rotate or after a backend
    /// data wipe; safe to call to refresh the server-side copy.
    /// </summary>
    public async Task ReregisterAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await HydrateLocked(ct, createDeviceIdIfMissing: true).ConfigureAwait(false);
            await MaybeRegisterLocked(force: true, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task HydrateLocked(CancellationToken ct, bool createDeviceIdIfMissing)
    {
        if (!_storesLoaded)
        {
            await _secrets.EnsureLoadedAsync().ConfigureAwait(false);
            await _identityStore.EnsureLoadedAsync(ct).ConfigureAwait(false);
            await _prekeyStore.EnsureLoadedAsync(ct).ConfigureAwait(false);
            await _sessionStore.EnsureLoadedAsync(ct).ConfigureAwait(false);
            await _trustStore.EnsureLoadedAsync(ct).ConfigureAwait(false);
            _storesLoaded = true;
        }

        // The KV is consulted only while no id is known; once set, the id stays for the object's
        // lifetime.
        if (DeviceId == Guid.Empty)
        {
            var raw = await _kv.GetStringAsync(DeviceIdKey).ConfigureAwait(false);
            // An unparsable stored value is treated like a missing one and, when creation is
            // allowed, overwritten with a fresh id.
            if (raw is not null && Guid.TryParse(raw, out var existing))
            {
                DeviceId = existing;
            }
            else if (createDeviceIdIfMissing)
            {
                DeviceId = Guid.NewGuid();
                // Format "D" is the hyphenated form, which Guid.TryParse reads back on the next
                // start.
                await _kv.PutStringAsync(DeviceIdKey, DeviceId.ToString("D")).ConfigureAwait(false);
            }
        }

        IdentityEd25519PublicBase64 = _identityStore.GetIdentityPublicKeyBase64();
        IdentityX25519PublicBase64 = _identityStore.GetIdentityX25519PublicKeyBase64();
        RegistrationId = _identityStore.GetRegistrationId();
        PrekeyCount = _prekeyStore.GetOneTimePrekeyCount();

        // A missing or unparsable timestamp leaves LastRegisteredUtc as it was, null on first run,
        // which later forces registration.
        var lastStr = await _kv.GetStringAsync(LastRegisteredKey).ConfigureAwait(false);
        // RoundtripKind keeps the UTC kind written with the "O" format after registration.
        if (lastStr is not null && DateTime.TryParse(lastStr, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var parsed))
        {
            LastRegisteredUtc = parsed;
        }
    }

    private async Task MaybeRegisterLocked(bool force, CancellationToken ct)
    {
        // Without a backend the device stays hydrated locally, nothing is uploaded and Registered
        // reports false.
        if (!_rest.IsConfigured)
        {
            _logger.LogInformation(
                "Chat backend not configured — device {DeviceId} hydrated locally but not registered with SilverVPN.Api.",
                DeviceId);
            Registered = false;
            return;
        }

        var currentSpk = _prekeyStore.GetCurrentSignedPrekey();
        // With no signed prekey the age is TimeSpan.MaxValue; the null test already forces
        // registration, so that value only appears in the log line.
        var spkAge = currentSpk is null ? TimeSpan.MaxValue : DateTime.UtcNow - currentSpk.CreatedAt;
        // Any one condition suffices. E.g. a 10-day-old prekey, a stored registration time and no
        // force skip the upload and still mark the device registered.
        var shouldRegister =
            force
            || currentSpk is null
            || spkAge > SpkRotationInterval
            || !LastRegisteredUtc.HasValue;

        if (!shouldRegister)
        {
            _logger.LogDebug(
                "Chat device {DeviceId} already registered (spkId={SpkId}, age={SpkAge}, lastReg={LastReg}).",
                DeviceId, currentSpk?.Id, spkAge, LastRegisteredUtc);
            Registered = true;
            return;
        }

        _logger.LogInformation(
            "Registering chat key bundle for device {DeviceId} (force={Force}, currentSpk={SpkId}, age={SpkAge}, lastReg={LastReg}).",
            DeviceId, force, currentSpk?.Id, spkAge, LastRegisteredUtc);

        // Registration runs first and the two flushes follow, so the stores are persisted in their
        // post-registration state. If any of these throws, the timestamp below is not written and
        // the next call tries again.
        await _sessionManager.RegisterKeyBundleAsync(DeviceId, ct).ConfigureAwait(false);
        await _identityStore.FlushAsync(ct).ConfigureAwait(false);
        await _prekeyStore.FlushAsync(ct).ConfigureAwait(false);

        var now = DateTime.UtcNow;
        LastRegisteredUtc = now;
        await _kv.PutStringAsync(LastRegisteredKey, now.ToString("O", CultureInfo.InvariantCulture)).ConfigureAwait(false);
        // Re-read after registration instead of keeping the hydrated count.
        PrekeyCount = _prekeyStore.GetOneTimePrekeyCount();
        Registered = true;
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing after the first.
        if (_disposed) return;
        _gate.Dispose();
        _disposed = true;
    }
}
