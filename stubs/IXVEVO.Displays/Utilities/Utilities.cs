// Replaces the registry and string helpers of the maker's IXVEVO.Displays library.
using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace IXVEVO.Displays.Utilities
{
    /// <summary>
    /// Values under HKEY_LOCAL_MACHINE: one subkey per serial number below a base path. Reads of
    /// what is missing give null.
    /// </summary>
    public static class RegistryHandler
    {
        private const string DefaultPath = @"SOFTWARE\IXVEVO\DisplayService";

        public static bool CheckKeyNameExistance(string subKeyName, string valueName, string basePath)
        {
            return Read(subKeyName, valueName, basePath) != null;
        }

        public static string ReadBaseKey(string valueName, string keyPath)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(Fixup(keyPath)))
            {
                return key?.GetValue(valueName)?.ToString();
            }
        }

        public static bool CheckExistance(string subKeyName, string basePath)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(Fixup(basePath + @"\" + subKeyName)))
            {
                return key != null;
            }
        }

        public static string Read(string subKeyName, string valueName, string basePath)
        {
            return ReadBaseKey(valueName, basePath + @"\" + subKeyName);
        }

        public static void Write(string subKeyName, string valueName, object value)
        {
            Write(subKeyName, valueName, value, DefaultPath);
        }

        public static void Write(string subKeyName, string valueName, object value, string basePath)
        {
            WriteBaseKey(valueName, value, basePath + @"\" + subKeyName);
        }

        public static void WriteBaseKey(string valueName, object value, string keyPath)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Fixup(keyPath)))
            {
                key.SetValue(valueName, value is int ? value : (value?.ToString() ?? string.Empty));
            }
        }

        /// <summary>Collapses repeated and trailing separators, as the Windows registry API does.</summary>
        private static string Fixup(string path)
        {
            return Regex.Replace(path, @"\\+", @"\").TrimEnd('\\');
        }
    }

    public static class SubstringExtensions
    {
        /// <summary>The text between the first startText and the next endText after it.</summary>
        public static string Between(this string value, string startText, string endText)
        {
            var start = value.IndexOf(startText, StringComparison.Ordinal);
            if (start < 0)
            {
                return string.Empty;
            }

            start += startText.Length;
            var end = value.IndexOf(endText, start, StringComparison.Ordinal);
            return end < 0 ? string.Empty : value.Substring(start, end - start);
        }
    }
}

namespace IXVEVO.Displays.Crypto
{
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>AES with a random IV stored before the cipher text; Base64 text out.</summary>
    public class CipherHandler
    {
        private static readonly byte[] Key = new Rfc2898DeriveBytes("IXVEVO.Displays.Crypto", Encoding.UTF8.GetBytes("DisplayService"), 1000).GetBytes(32);

        public string encryptData(string data)
        {
            using (var aes = Aes.Create())
            using (var stream = new MemoryStream())
            {
                aes.Key = Key;
                stream.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var plain = Encoding.UTF8.GetBytes(data);
                    crypto.Write(plain, 0, plain.Length);
                }

                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public string DecryptData(string data)
        {
            var bytes = Convert.FromBase64String(data);
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(bytes, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(bytes, iv.Length, bytes.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
