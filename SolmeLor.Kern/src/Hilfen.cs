/*
 * Extension helpers: a cancellation check that counts any exception as cancelled, and a byte-range
 * copy out of a list.
 */
namespace SolmeLor.Kern;

internal static class Hilfen
{
    public static bool IsCancelled(this CancellationTokenSource c) { try { return c.IsCancellationRequested; } catch { return true; } }
    public static byte[] ToArray(this List<byte> l, int start, int length) => l.GetRange(start, length).ToArray();
}
