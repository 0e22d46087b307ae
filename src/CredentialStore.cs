/*
 * Encrypts byte values with Windows DPAPI under the current user's keys, stores them in files and
 * reads them back decrypted. Save and Load both call Transform, which copies the bytes into
 * unmanaged memory, calls CryptProtectData or CryptUnprotectData, copies the result into a managed
 * array and frees both native buffers. Remove deletes the file if it exists.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Brivizo;

public static class CredentialStore
{
    /// <summary>
    /// CRYPTPROTECT_UI_FORBIDDEN: if the call would need to prompt, it fails instead of showing a
    /// dialog.
    /// </summary>
    private const int CryptProtectUiForbidden = 0x1;

    /// <summary>
    /// Matches the native DATA_BLOB layout: a byte count followed by a pointer.
    /// </summary>
    private struct Blob
    {
        public int Length;
        public nint Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref Blob input, string description, nint entropy, nint reserved,
        nint prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref Blob input, nint description, nint entropy, nint reserved,
        nint prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    private static byte[] Transform(byte[] bytes, bool encrypt)
    {
        var input = new Blob { Length = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            bool succeeded = encrypt
                ? CryptProtectData(ref input, "Brivizo session", 0, 0, 0, CryptProtectUiForbidden, out var output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, CryptProtectUiForbidden, out output);
            if (!succeeded) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                byte[] result = new byte[output.Length];
                Marshal.Copy(output.Data, result, 0, output.Length);
                return result;
            }
            finally
            {
                // crypt32 allocates the output buffer itself, so it must be released with
                // LocalFree rather than FreeHGlobal.
                LocalFree(output.Data);
            }
        }
        finally
        {
            // Zeroes the input copy before freeing it, so plaintext passed to Save does not stay
            // in released native memory.
            for (int i = 0; i < input.Length; i++) Marshal.WriteByte(input.Data, i, 0);
            Marshal.FreeHGlobal(input.Data);
        }
    }

    public static void Save(string path, byte[] value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp";
        File.WriteAllBytes(temporary, Transform(value, true));
        // The encrypted bytes go to a .tmp file first, so the existing file is only replaced after
        // a complete write.
        File.Move(temporary, path, true);
    }

    public static byte[]? Load(string path)
    {
        // Returns null only when the file is missing; a file that cannot be decrypted throws
        // Win32Exception.
        return File.Exists(path) ? Transform(File.ReadAllBytes(path), false) : null;
    }

    public static void Remove(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
