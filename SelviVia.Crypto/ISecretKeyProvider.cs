namespace SelviVia.Crypto;

/// <summary>Supplies the 32-byte master seed that keys everything encrypted at rest.</summary>
public interface ISecretKeyProvider
{
    /// <summary>Returns the master seed; throws <see cref="InvalidOperationException"/> until it is loaded.</summary>
    byte[] GetMasterKey();
}
