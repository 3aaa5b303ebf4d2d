using System.Globalization;
using SelviVia.Crypto;
using SelviVia.Crypto.Stores;

namespace SelviVia.Client.Services;

/// <summary>
/// Encrypted local storage for the message-retention setting that mirrors the
/// server-side <c>UserPreferences.MaxMessageAgeDays</c>. Stored under its own
/// key so it survives reboot independently of <see cref="ChatPersistenceStore"/>'s
/// per-conversation blob updates, and we can distinguish "explicit Forever" from
/// "no preference" (the latter defaults to forever, the former also resolves to
/// forever but stops the hub's retention logic from re-fetching after every
/// reconnect).
/// </summary>
public sealed class ChatPersistenceSettingsStore : WasmStoreBase
{
    internal const string MaxAgeKey = "chat.settings.maxMessageAgeDays";

    public ChatPersistenceSettingsStore(IBrowserKv kv, ISecretKeyProvider secrets)
        : base(kv, secrets)
    {
    }

    /// <summary>
    /// Returns the stored choice or <see langword="null"/> if the user has
    /// never explicitly chosen. Null and a stored "0" (= forever) both
    /// mean "no retention" — callers should treat them the same way.
    /// </summary>
    public async Task<int?> GetMaxMessageAgeDaysAsync(CancellationToken ct = default)
    {
        var ciphertext = await Kv.GetStringAsync(MaxAgeKey).ConfigureAwait(false);
        if (string.IsNullOrEmpty(ciphertext)) return null;
        try
        {
            var plaintext = Cipher.DecryptString(ciphertext);
            if (string.IsNullOrWhiteSpace(plaintext)) return null;
            // Zero or a negative parse result comes back as null, so an explicit Forever reads the
            // same as no stored choice here.
            return int.TryParse(plaintext, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                ? (v > 0 ? v : null)
                : null;
        }
        catch
        {
            // Unreadable or undecryptable ciphertext resolves to "no retention" and doesn't throw.
            return null;
        }
    }

    /// <summary>
    /// Distinguishes "user explicitly chose Forever" (<c>(true, null)</c>) or
    /// a specific day count (<c>(true, days)</c>) from "no explicit choice
    /// made yet" (<c>(false, _)</c>). Used by the hub's
    /// <c>EnsurePrefsLoadedAsync</c> to skip the server fetch once the user
    /// has spoken locally — otherwise a stale server-side default would
    /// overwrite the local Forever choice every time the hub reconnects.
    /// </summary>
    public async Task<(bool HasChoice, int? Days)> TryGetExplicitChoiceAsync(CancellationToken ct = default)
    {
        var ciphertext = await Kv.GetStringAsync(MaxAgeKey).ConfigureAwait(false);
        if (string.IsNullOrEmpty(ciphertext)) return (false, null);
        try
        {
            var plaintext = Cipher.DecryptString(ciphertext);
            if (string.IsNullOrWhiteSpace(plaintext)) return (false, null);
            // A stored "0" gives (true, null): Forever was chosen. Text that isn't a number counts
            // as no choice at all.
            return int.TryParse(plaintext, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                ? (true, v > 0 ? v : null)
                : (false, null);
        }
        catch
        {
            // A blob that can't be decrypted counts as no choice, so the caller goes back to its
            // default path.
            return (false, null);
        }
    }

    /// <summary>
    /// Stores <paramref name="days"/> (or "0" to mean explicit Forever) and
    /// awaits the queued write before returning. The return is the
    /// caller's "the choice is durable" confirmation.
    /// </summary>
    public async Task SaveMaxMessageAgeDaysAsync(int? days, CancellationToken ct = default)
    {
        // Any null, zero or negative count is stored as "0", the explicit Forever marker; e.g.
        // days = -3 or null both write "0", while 30 writes "30".
        var serialised = (days is > 0 ? days.Value : 0).ToString(CultureInfo.InvariantCulture);
        var ciphertext = Cipher.EncryptString(serialised);
        // The ciphertext is made before queuing, so the write only stores the value that was
        // already encrypted.
        EnqueueWrite(() => Kv.PutStringAsync(MaxAgeKey, ciphertext));
        // Flushing the queue means the value has been written by the time the caller continues.
        await FlushAsync(ct).ConfigureAwait(false);
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        // Removing the key restores the "never chosen" state, which differs from saving Forever.
        EnqueueWrite(() => Kv.RemoveAsync(MaxAgeKey));
        await FlushAsync(ct).ConfigureAwait(false);
    }
}
