/*
 * Encrypts and decrypts strings with the Windows data protection API and exchanges the ciphertext
 * as Base64 text. The public Try methods convert between UTF-8 text and bytes, and the private
 * helpers copy bytes into unmanaged blobs, call crypt32 and copy the result back into managed
 * arrays. Failures in any step return false rather than throwing. Empty input (null or empty when
 * protecting, blank when unprotecting) succeeds with an empty result.
 */
using System.Runtime.InteropServices;

namespace SyvaRix.Utilities;

internal static class LocalDataProtector
{
    public static bool TryProtectToBase64(string? plainText, out string protectedText)
    {
        protectedText = string.Empty;
        // An empty value produces an empty string and true without calling crypt32, so an empty
        // setting round-trips as empty.
        if (string.IsNullOrEmpty(plainText))
        {
            return true;
        }

        var plainBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
        return TryCryptProtect(plainBytes, out protectedText);
    }

    public static bool TryUnprotectFromBase64(string protectedText, out string plainText)
    {
        plainText = string.Empty;
        // Whitespace-only text also counts as nothing stored. Invalid Base64 throws
        // FormatException, which the catch turns into false.
        if (string.IsNullOrWhiteSpace(protectedText))
        {
            return true;
        }

        try
        {
            var protectedBytes = Convert.FromBase64String(protectedText);
            if (!TryCryptUnprotect(protectedBytes, out var plainBytes))
            {
                return false;
            }

            plainText = System.Text.Encoding.UTF8.GetString(plainBytes);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryCryptProtect(byte[] bytes, out string protectedText)
    {
        protectedText = string.Empty;
        var input = BlobFromBytes(bytes);
        var output = new DataBlob();
        try
        {
            // Flags 0 and no entropy or prompt are passed; the fixed description string is stored
            // inside the protected blob.
            if (!CryptProtectData(ref input, "AlvoMex session", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref output))
            {
                return false;
            }

            protectedText = Convert.ToBase64String(BytesFromBlob(output));
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Input memory came from AllocHGlobal and goes back through FreeHGlobal, while output
            // memory is allocated by crypt32 and is released with LocalFree, so each is freed by
            // its matching function.
            FreeInputBlob(input);
            FreeOutputBlob(output);
        }
    }

    private static bool TryCryptUnprotect(byte[] bytes, out byte[] plainBytes)
    {
        plainBytes = Array.Empty<byte>();
        var input = BlobFromBytes(bytes);
        var output = new DataBlob();
        IntPtr description = IntPtr.Zero;
        try
        {
            // Besides the plaintext, CryptUnprotectData returns the description stored at protect
            // time in system-allocated memory, which the finally block frees with LocalFree.
            if (!CryptUnprotectData(ref input, out description, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref output))
            {
                return false;
            }

            plainBytes = BytesFromBlob(output);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            FreeInputBlob(input);
            if (description != IntPtr.Zero)
            {
                LocalFree(description);
            }

            FreeOutputBlob(output);
        }
    }

    private static DataBlob BlobFromBytes(byte[] bytes)
    {
        var blob = new DataBlob
        {
            Length = bytes.Length,
            Data = Marshal.AllocHGlobal(bytes.Length)
        };
        Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
        return blob;
    }

    private static byte[] BytesFromBlob(DataBlob blob)
    {
        // A zero-length output or a null pointer gives an empty array instead of a copy.
        if (blob.Length <= 0 || blob.Data == IntPtr.Zero)
        {
            return Array.Empty<byte>();
        }

        var bytes = new byte[blob.Length];
        Marshal.Copy(blob.Data, bytes, 0, blob.Length);
        return bytes;
    }

    private static void FreeInputBlob(DataBlob blob)
    {
        if (blob.Data != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(blob.Data);
        }
    }

    private static void FreeOutputBlob(DataBlob blob)
    {
        if (blob.Data != IntPtr.Zero)
        {
            LocalFree(blob.Data);
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob dataIn,
        string? dataDescription,
        IntPtr optionalEntropy,
        IntPtr reserved,
        IntPtr promptStruct,
        int flags,
        ref DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob dataIn,
        out IntPtr dataDescription,
        IntPtr optionalEntropy,
        IntPtr reserved,
        IntPtr promptStruct,
        int flags,
        ref DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr handle);

    /// <summary>
    /// Mirrors the native DATA_BLOB: a 32-bit byte count followed by a data pointer, in declaration
    /// order.
    /// </summary>
    private struct DataBlob
    {
        public int Length;
        public IntPtr Data;
    }
}
