using SelviVia.Crypto;

namespace SelviVia.Tests.Support;

/// <summary>A master seed of 32 copies of one byte.</summary>
public sealed class FixedSecretKeyProvider(byte fill = 1) : ISecretKeyProvider
{
    private readonly byte[] _seed = Enumerable.Repeat(fill, 32).ToArray();

    public byte[] GetMasterKey() => _seed;
}
