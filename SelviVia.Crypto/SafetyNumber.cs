using System.Text;

namespace SelviVia.Crypto;

/// <summary>A fingerprint of two identity keys that both parties can compare out of band.</summary>
public static class SafetyNumber
{
    private const int Iterations = 1024;

    /// <summary>
    /// 60 digits in groups of five from two base64 identity keys; the same whichever order the keys come in.
    /// </summary>
    public static string Compute(string identityKeyABase64, string identityKeyBBase64)
    {
        var a = Half(Convert.FromBase64String(identityKeyABase64));
        var b = Half(Convert.FromBase64String(identityKeyBBase64));
        var digits = string.CompareOrdinal(a, b) <= 0 ? a + b : b + a;
        var sb = new StringBuilder();
        for (var i = 0; i < digits.Length; i += 5)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(digits, i, 5);
        }
        return sb.ToString();
    }

    /// <summary>30 digits from an iterated SHA-256 of one key.</summary>
    private static string Half(byte[] key)
    {
        var hash = Primitives.Sha256([.. "selvivia.safety-number.v1"u8, .. key]);
        for (var i = 1; i < Iterations; i++)
            hash = Primitives.Sha256([.. hash, .. key]);
        var sb = new StringBuilder(30);
        for (var chunk = 0; chunk < 6; chunk++)
        {
            ulong value = 0;
            for (var j = 0; j < 5; j++) value = (value << 8) | hash[chunk * 5 + j];
            sb.Append((value % 100000).ToString("D5", System.Globalization.CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }
}
