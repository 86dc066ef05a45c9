/*
 * Encrypts and decrypts byte arrays for the current Windows user through crypt32's
 * CryptProtectData and CryptUnprotectData. Both public methods hand a lambda to Transform.
 * Transform pins the input, passes its address to the native call, copies the native output into a
 * new managed array and frees the native buffer with LocalFree. No entropy or prompt struct is
 * passed, and the UI-forbidden flag makes the call fail rather than show a dialog.
 */
using System.Runtime.InteropServices;

namespace Ralvobex.Windows.Core;

/// <summary>Windows DPAPI (CryptProtectData / CryptUnprotectData) for the current user.</summary>
public static class Dpapi
{
    private const int UiForbidden = 0x1;

    /// <summary>
    /// Mirrors the native DATA_BLOB layout, a byte count followed by a pointer. Sequential layout
    /// keeps that field order for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Length;
        public nint Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string description, nint entropy, nint reserved, nint prompt, int flags, out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, out nint description, nint entropy, nint reserved, nint prompt, int flags, out DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    public static byte[] Protect(byte[] data, string description) =>
        Transform(data, (ref DataBlob input, out DataBlob output) => CryptProtectData(ref input, description, 0, 0, 0, UiForbidden, out output));

    public static byte[] Unprotect(byte[] data) =>
        Transform(data, (ref DataBlob input, out DataBlob output) =>
        {
            var succeeded = CryptUnprotectData(ref input, out var description, 0, 0, 0, UiForbidden, out output);
            // CryptUnprotectData allocates the description that was stored with the data. It is
            // not used, so it is freed at once to avoid a native leak.
            if (description != 0) LocalFree(description);
            return succeeded;
        });

    private delegate bool BlobTransform(ref DataBlob input, out DataBlob output);

    private static byte[] Transform(byte[] data, BlobTransform transform)
    {
        // Pinning stops the garbage collector from moving the array while native code reads it
        // through the raw address.
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var input = new DataBlob { Length = data.Length, Data = handle.AddrOfPinnedObject() };
            if (!transform(ref input, out var output))
            {
                // Every native failure, such as data protected by another user, or corrupt or
                // truncated input, surfaces as this one exception without the Win32 error code.
                throw new InvalidOperationException("无法读取或保护本机加密数据。");
            }
            try
            {
                var result = new byte[output.Length];
                Marshal.Copy(output.Data, result, 0, output.Length);
                return result;
            }
            finally
            {
                // crypt32 allocates the output buffer, so it must go back through LocalFree. The
                // finally block does this even if the copy throws.
                LocalFree(output.Data);
            }
        }
        finally
        {
            handle.Free();
        }
    }
}
