/*
 * Supplies one RSA private key per machine. Open picks the macOS keychain or a local file by
 * player platform, gets the key's XML bytes and loads them into an RSA object that must be 2048
 * bits. Both stores create the key with NewKey on first use and return the stored bytes on later
 * calls, so the same key comes back each run. On Windows the file bytes pass through Protect to be
 * encrypted before writing and decrypted after reading; other platforms store plain XML. Buffers
 * holding key bytes are cleared once they are handed on or the step fails.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace CalroNia
{
    internal static class DeviceLeaseKey
    {
        const string Account = "CalroNia desktop license";
        const string Service = "com.calronia.simulator.device.v3";
        const string Security = "/System/Library/Frameworks/Security.framework/Security";
        [DllImport(Security)] static extern int SecKeychainFindGenericPassword(IntPtr chain, uint serviceLength, string service, uint accountLength, string account, out uint length, out IntPtr data, IntPtr item);
        [DllImport(Security)] static extern int SecKeychainAddGenericPassword(IntPtr chain, uint serviceLength, string service, uint accountLength, string account, uint length, byte[] data, IntPtr item);
        [DllImport(Security)] static extern int SecKeychainItemFreeContent(IntPtr attributes, IntPtr data);
        [DllImport("libc", SetLastError = true)] static extern int chmod(string path, uint mode);

        [StructLayout(LayoutKind.Sequential)]
        struct Blob { public int Length; public IntPtr Data; }
        [DllImport("Crypt32", SetLastError = true)] static extern bool CryptProtectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);
        [DllImport("Crypt32", SetLastError = true)] static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);
        [DllImport("Kernel32")] static extern IntPtr LocalFree(IntPtr buffer);

        /// <summary>
        /// Copies the bytes into unmanaged memory, then calls CryptProtectData when encrypt is true
        /// and CryptUnprotectData otherwise. The result is copied into a managed array. The finally
        /// block zeroes and frees the input buffer, and also the output buffer when the call
        /// produced one, whether the call succeeds or throws.
        /// </summary>
        static byte[] Protect(byte[] bytes, bool encrypt)
        {
            Blob input = new Blob { Length = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
            Blob output = new Blob();
            try {
                Marshal.Copy(bytes, 0, input.Data, bytes.Length);
                if (!(encrypt ? CryptProtectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output) : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output))) throw new CryptographicException("CalroNia DPAPI failed.");
                var result = new byte[output.Length];
                Marshal.Copy(output.Data, result, 0, result.Length);
                return result;
            } finally {
                for (int i = 0; i < bytes.Length; i++) Marshal.WriteByte(input.Data, i, 0);
                Marshal.FreeHGlobal(input.Data);
                if (output.Data != IntPtr.Zero) { for (int i = 0; i < output.Length; i++) Marshal.WriteByte(output.Data, i, 0); LocalFree(output.Data); }
            }
        }

        /// <summary>
        /// The key is not kept in the provider's container. Its private XML form, as UTF-8, is the
        /// format every store holds and Open parses.
        /// </summary>
        static byte[] NewKey()
        {
            using (var rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
                return Encoding.UTF8.GetBytes(rsa.ToXmlString(true));
        }

        static byte[] GetMacKey()
        {
            // If the add returns -25299, the second pass repeats the lookup instead of creating
            // another key.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                int result = SecKeychainFindGenericPassword(IntPtr.Zero, (uint)Service.Length, Service,
                    (uint)Account.Length, Account, out uint length, out IntPtr data, IntPtr.Zero);
                if (result == 0)
                {
                    // Lengths of zero or over 4096 bytes are rejected. The keychain buffer is
                    // freed on every path, including the throw.
                    try { if (length == 0 || length > 4096) throw new InvalidDataException("CalroNia device key is invalid."); var stored = new byte[length]; Marshal.Copy(data, stored, 0, stored.Length); return stored; }
                    finally { SecKeychainItemFreeContent(IntPtr.Zero, data); }
                }
                // Only -25300 from the lookup leads to creating a key; any other nonzero code goes
                // straight to the throw below.
                if (result != -25300) break;
                byte[] key = NewKey();
                result = SecKeychainAddGenericPassword(IntPtr.Zero, (uint)Service.Length, Service,
                    (uint)Account.Length, Account, (uint)key.Length, key, IntPtr.Zero);
                if (result == 0) return key;
                Array.Clear(key, 0, key.Length);
                if (result != -25299) break;
            }
            throw new InvalidDataException("Разблокируйте Связку ключей для доступа к лицензии CalroNia.");
        }

        static byte[] GetFileKey(bool windows)
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (String.IsNullOrEmpty(root)) throw new IOException("Хранилище ключа устройства недоступно.");
            var directory = Path.Combine(root, "CalroNiaDevice");
            Directory.CreateDirectory(directory);
            // The directory must not be a reparse point, and on non-Windows its mode is set with
            // chmod. Either failure throws before any key file is touched.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 || (!windows && chmod(directory, 448) != 0))
                throw new IOException("Хранилище ключа устройства недоступно.");
            var file = Path.Combine(directory, "desktop-v3.key");
            if (!File.Exists(file))
            {
                // The key goes to a uniquely named temp file opened with CreateNew and is then
                // moved into place, so the final name appears only after the write and flush
                // finish.
                var temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
                byte[] raw = NewKey();
                byte[] encrypted = null;
                try
                {
                    encrypted = windows ? Protect(raw, true) : raw;
                    using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        if (!windows && chmod(temp, 384) != 0) throw new IOException("Хранилище ключа устройства недоступно.");
                        stream.Write(encrypted, 0, encrypted.Length); stream.Flush(true);
                    }
                    // An IOException is ignored when the target exists by then, and that existing
                    // file is read below; otherwise the exception propagates.
                    try { File.Move(temp, file); }
                    catch (IOException) when (File.Exists(file)) { }
                }
                finally
                {
                    Array.Clear(raw, 0, raw.Length);
                    if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
                    // File.Delete does nothing for a missing file, so this covers both a moved and
                    // a leftover temp file.
                    File.Delete(temp);
                }
            }
            // Both new and existing files are rechecked on every call: no reparse point, mode
            // reset on non-Windows, and at most 4096 bytes.
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0 || !windows && chmod(file, 384) != 0 || new FileInfo(file).Length > 4096) throw new IOException("Хранилище ключа устройства недоступно.");
            byte[] stored = File.ReadAllBytes(file);
            return windows ? Protect(stored, false) : stored;
        }

        internal static RSA Open()
        {
            byte[] xml = Application.platform == RuntimePlatform.OSXPlayer
                ? GetMacKey() : GetFileKey(Application.platform == RuntimePlatform.WindowsPlayer);
            var rsa = RSA.Create();
            try
            {
                rsa.FromXmlString(Encoding.UTF8.GetString(xml));
                // A stored key of another size fails here. The RSA object is then disposed before
                // the rethrow, and the XML bytes are cleared on every path.
                if (rsa.KeySize != 2048) throw new CryptographicException("Invalid CalroNia device key.");
                return rsa;
            }
            catch { rsa.Dispose(); throw; }
            finally { Array.Clear(xml, 0, xml.Length); }
        }
    }
}
