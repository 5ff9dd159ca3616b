using System.Reflection.PortableExecutable;
using System.Security.Cryptography.Pkcs;

namespace ZaltaVan.Core.Native;

public static class CertificateUtilities
{
    /// <summary>
    /// True when the PE file carries an Authenticode signature whose PKCS#7 signature verifies;
    /// false for an unsigned or unreadable file.
    /// </summary>
    public static bool IsFileSigned(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            using var peReader = new PEReader(stream);
            var table = peReader.PEHeaders.PEHeader?.CertificateTableDirectory;
            if (table is not { Size: > 8 })
            {
                return false;
            }

            // The certificate table's address is a file offset; each entry is a WIN_CERTIFICATE
            // with an 8-byte header (length, revision, type) before the PKCS#7 blob.
            var header = new byte[8];
            stream.Position = table.Value.RelativeVirtualAddress;
            stream.ReadExactly(header);
            var length = BitConverter.ToInt32(header, 0);
            var blob = new byte[length - 8];
            stream.ReadExactly(blob);

            var cms = new SignedCms();
            cms.Decode(blob);
            cms.CheckSignature(true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
