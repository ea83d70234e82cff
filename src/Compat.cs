/*
 * The few newer .NET members that the sources call and that neither .NET Framework 4.8 nor the
 * Polyfill package provide, as C# 14 extension members with the newer framework's meaning.
 */
using System.Security.Cryptography;

namespace CyreMex.Windows;

internal static class Compat {
    extension(Path) {
        /// <summary>
        /// True for a drive path with a root separator (C:\x) and for UNC or device paths (\\x,
        /// \?\x); false for relative, drive-relative (C:x) and rooted-only (\x) paths. Where '/'
        /// is the directory separator (Mono outside Windows), a path from its root (/x) too.
        /// </summary>
        internal static bool IsPathFullyQualified(string path) {
            static bool Separator(char c) => c is '\\' or '/';
            if (path.Length < 2) {
                return false;
            }
            if (path[0] == '/' && Path.DirectorySeparatorChar == '/') {
                return true;
            }
            if (Separator(path[0])) {
                return path[1] == '?' || Separator(path[1]);
            }
            return path.Length >= 3 && path[1] == ':' && Separator(path[2]) &&
                char.ToUpperInvariant(path[0]) is >= 'A' and <= 'Z';
        }
    }

    extension(string text) {
        internal string Replace(string oldValue, string newValue,
            StringComparison comparison) {
            if (oldValue.Length == 0) {
                throw new ArgumentException("The value to replace is empty.",
                    nameof(oldValue));
            }
            var result = new System.Text.StringBuilder();
            var start = 0;
            int found;
            while ((found = text.IndexOf(oldValue, start, comparison)) >= 0) {
                result.Append(text, start, found - start).Append(newValue);
                start = found + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(RSA rsa) {
        /// <summary>
        /// Imports a DER SubjectPublicKeyInfo holding an rsaEncryption key; anything else throws
        /// a CryptographicException.
        /// </summary>
        internal void ImportSubjectPublicKeyInfo(byte[] source, out int bytesRead) {
            var position = 0;
            var info = Der(source, ref position, 0x30);
            bytesRead = position;
            var inner = 0;
            var algorithm = Der(info, ref inner, 0x30);
            var key = Der(info, ref inner, 0x03);
            var oid = 0;
            if (!Der(algorithm, ref oid, 0x06).SequenceEqual(
                    new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }) ||
                key.Length < 1 || key[0] != 0 || inner != info.Length) {
                throw new CryptographicException("The key is not an RSA public key.");
            }
            var keyPosition = 1;
            var sequence = Der(key, ref keyPosition, 0x30);
            var values = 0;
            var modulus = Unsigned(Der(sequence, ref values, 0x02));
            var exponent = Unsigned(Der(sequence, ref values, 0x02));
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
        }
    }

    extension(DirectoryInfo directory) {
        /// <summary>
        /// .NET Framework cannot read a link's target, so an existing reparse point reports its
        /// own full path and anything else null; callers only test for null.
        /// </summary>
        internal string? LinkTarget =>
            directory.Exists &&
            (directory.Attributes & FileAttributes.ReparsePoint) != 0
                ? directory.FullName
                : null;
    }

    private static byte[] Der(byte[] data, ref int position, byte tag) {
        if (position + 2 > data.Length || data[position] != tag) {
            throw new CryptographicException("The key encoding is invalid.");
        }
        int length = data[position + 1];
        position += 2;
        if (length > 0x80) {
            var count = length - 0x80;
            if (count > 3 || position + count > data.Length) {
                throw new CryptographicException("The key encoding is invalid.");
            }
            length = 0;
            for (var i = 0; i < count; i++) {
                length = length << 8 | data[position++];
            }
        } else if (length == 0x80) {
            throw new CryptographicException("The key encoding is invalid.");
        }
        if (length > data.Length - position) {
            throw new CryptographicException("The key encoding is invalid.");
        }
        var value = data.Skip(position).Take(length).ToArray();
        position += length;
        return value;
    }

    private static byte[] Unsigned(byte[] integer) =>
        integer.Length > 1 && integer[0] == 0 ? integer.Skip(1).ToArray() : integer;
}
