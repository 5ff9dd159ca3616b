/*
 * Concatenates byte arrays, in argument order, into one newly allocated array.
 */
namespace ZaltaVan.App.Service.Licensing;

internal static class ByteHelpers
{
    public static byte[] ByteConcat(params byte[][] arrays) => ByteConcatCore(arrays);
    private static byte[] ByteConcatCore(byte[][] arrays)
    {
        // Summing the lengths first sizes the result exactly; for example, lengths 3 and 5 give 8.
        var len = arrays.Sum(a => a.Length);
        var ret = new byte[len];
        var offset = 0;

        foreach (var a in arrays)
        {
            Buffer.BlockCopy(a, 0, ret, offset, a.Length);
            offset += a.Length;
        }
        return ret;
    }
}
