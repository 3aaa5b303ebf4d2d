namespace SelviVia.Crypto.Sessions;

/// <summary>The Double Ratchet state of one session with a peer device (persisted as JSON).</summary>
internal sealed class SessionState
{
    public byte[] RootKey { get; set; } = [];
    public byte[] SendRatchetPrivate { get; set; } = [];
    public byte[] SendRatchetPublic { get; set; } = [];
    public byte[]? ReceiveRatchetPublic { get; set; }
    public byte[]? SendChainKey { get; set; }
    public byte[]? ReceiveChainKey { get; set; }
    public int SendCount { get; set; }
    public int ReceiveCount { get; set; }
    public int PreviousSendCount { get; set; }

    /// <summary>Initiator's then responder's Ed25519 identity key, bound into every message.</summary>
    public byte[] AssociatedData { get; set; } = [];

    /// <summary>Message keys of messages not yet received, oldest first.</summary>
    public List<SkippedMessageKey> Skipped { get; set; } = [];

    public SessionState Clone() => new()
    {
        RootKey = Copy(RootKey),
        SendRatchetPrivate = Copy(SendRatchetPrivate),
        SendRatchetPublic = Copy(SendRatchetPublic),
        ReceiveRatchetPublic = CopyOrNull(ReceiveRatchetPublic),
        SendChainKey = CopyOrNull(SendChainKey),
        ReceiveChainKey = CopyOrNull(ReceiveChainKey),
        SendCount = SendCount,
        ReceiveCount = ReceiveCount,
        PreviousSendCount = PreviousSendCount,
        AssociatedData = Copy(AssociatedData),
        Skipped = Skipped.Select(s => s with { MessageKey = Copy(s.MessageKey) }).ToList(),
    };

    private static byte[] Copy(byte[] value) => (byte[])value.Clone();

    private static byte[]? CopyOrNull(byte[]? value) => value is null ? null : Copy(value);
}

/// <summary>A stored key for message <paramref name="Number"/> of the chain under ratchet key <paramref name="RatchetKey"/> (base64).</summary>
internal sealed record SkippedMessageKey(string RatchetKey, int Number, byte[] MessageKey);
