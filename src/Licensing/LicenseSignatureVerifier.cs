/*
 * Checks ECDSA signatures over canonical license JSON against one embedded PEM public key,
 * imported once in the constructor. If the import fails, the error is logged and every Verify
 * returns false instead of throwing. Signatures are URL-safe Base64 in either raw r||s or DER
 * form, chosen by length.
 */
namespace ZaltaVan.App.Service.Licensing;

using System.Security.Cryptography;
using System.Text;
using static ZaltaVan.App.Service.Nlog.CommonLoggers;

public class LicenseSignatureVerifier
{
    /// <summary>
    /// LoadRootPublicKey drops the first and last lines and decodes the rest, so the armor lines
    /// must each stay on their own line.
    /// </summary>
    public const string RootPublicKeyPem = """
                                           -----BEGIN PUBLIC KEY-----
                                           MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEcUOnFdhCPtxt6COs0Oz1D6d6b6Li
                                           q8SsFetJOJI7UzAhxKjS3mSgDwhUunOSzif96v9TEfLDMH5O5j8sOYICxA==
                                           -----END PUBLIC KEY-----
                                           """;

    private ECDsa? _edcsa;

    public LicenseSignatureVerifier()
    {
        try
        {
            _edcsa = LoadRootPublicKey();
        }
        catch (Exception ex)
        {
            _edcsa = null;
            AppLogger.Error($"Failed to load root public key: {ex.Message}");
        }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256, so the text must match the signed form byte for byte.
    /// Exactly 64 bytes is read as fixed-width r then s; any other length as DER. Malformed Base64
    /// throws before the key is checked.
    /// </summary>
    public bool Verify(string canonicalJson, string base64UrlSignature)
    {
        var message = Encoding.UTF8.GetBytes(canonicalJson);

        var sig = Base64UrlDecode(base64UrlSignature);

        var format = sig.Length == 64 ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation : DSASignatureFormat.Rfc3279DerSequence;
        return _edcsa != null && _edcsa.VerifyData(message, sig, HashAlgorithmName.SHA256, format);
    }

    /// <summary>
    /// Removing '\r' lets CRLF line endings split the same way as LF.
    /// </summary>
    private ECDsa LoadRootPublicKey()
    {
        var lines = RootPublicKeyPem.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var b64 = string.Join("", lines.AsSpan(1, lines.Length - 2));
        var der = Convert.FromBase64String(b64);

        var ec = ECDsa.Create();
        ec.ImportSubjectPublicKeyInfo(der, out _);
        return ec;
    }

    /// <summary>
    /// Restores padding from the length remainder. Example: a 64-byte signature is 86 characters,
    /// remainder 2, so "==" makes 88. A remainder of 1 is not valid Base64, and Convert throws.
    /// </summary>
    private static byte[] Base64UrlDecode(string s)
    {
        // convert URL-safe Base64 → standard Base64
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2:
                s += "==";
                break;
            case 3:
                s += "=";
                break;
        }

        return Convert.FromBase64String(s);
    }

    private static byte[] ConvertRawRStoDer(byte[] rs)
    {
        byte[] EncodeInteger(byte[] v)
        {
            var length = (byte)v.Length;
            return ByteHelpers.ByteConcat([0x02, length], v);
        }

        var r = rs[..32].ToArray();
        var s = rs[32..64].ToArray();

        r = TrimLeadingZeros(r, true);
        s = TrimLeadingZeros(s, true);

        var rInt = EncodeInteger(r);
        var sInt = EncodeInteger(s);

        var seq = (byte)(rInt.Length + sInt.Length);
        return ByteHelpers.ByteConcat([0x30, seq], rInt, sInt);
    }


    /// <summary>
    /// Keeps at least one byte; ensurePositive prepends 0x00 when the high bit is set. Example: 00
    /// 00 85 becomes 00 85.
    /// </summary>
    private static byte[] TrimLeadingZeros(byte[] v, bool ensurePositive)
    {
        int i = 0;
        while (i < v.Length - 1 && v[i] == 0x00) i++;

        var span = v.AsSpan(i).ToArray();

        // Ensure it’s positive (prepend 0x00 if high bit set)
        if (ensurePositive && span.Length > 0 && (span[0] & 0x80) != 0)
            span = (new byte[] { 0x00 }).Concat(span).ToArray();

        return span;
    }
}
