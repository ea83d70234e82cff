/*
 * The portable self-test (--self-test): checks that touch no Windows-only API and write only under
 * a fresh temporary folder, each group calling the program's own code as the program joins it.
 * Every failure is printed, the run ends with one "N passed, M failed" line, and the exit code is
 * 0 only when nothing failed.
 */
namespace CyreMex.Windows;

internal static partial class PortableTests {
    private static int passed;
    private static int failed;

    internal static int Run() {
        var root = Path.Combine(Path.GetTempPath(),
            "cyremex-self-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try {
            foreach (var (name, group) in new (string, Func<string, Task>)[] {
                ("program", ProgramChecks),
                ("shell", ShellChecks),
                ("content updates", ContentChecks),
                ("installer updates", UpdateChecks),
                ("phone connection", LanChecks),
                ("phone relay", LanConnectionChecks),
                ("recipe saver", RecipeSaverChecks)
            }) {
                var folder = Path.Combine(root, name.Replace(' ', '-'));
                Directory.CreateDirectory(folder);
                try {
                    group(folder).GetAwaiter().GetResult();
                } catch (Exception exception) {
                    Check(false, name + " stopped: " + exception);
                }
            }
        } finally {
            try {
                Directory.Delete(root, true);
            } catch {
            }
        }
        Console.WriteLine($"{passed} passed, {failed} failed");
        return failed == 0 ? 0 : 1;
    }

    private static void Check(bool condition, string name) {
        if (condition) {
            passed++;
        } else {
            failed++;
            Console.WriteLine("FAILED: " + name);
        }
    }

    /// <summary>True when the action throws an exception of type T.</summary>
    private static bool Throws<T>(Action action) where T : Exception {
        try {
            action();
            return false;
        } catch (T) {
            return true;
        } catch {
            return false;
        }
    }

    private static Task ProgramChecks(string folder) {
        Check(Program.Argument(["--test-data-root", @"D:\x", "--test-mode", "probe"], "--test-mode") == "probe" &&
            Program.Argument(["--test-mode"], "--test-mode") is null &&
            Program.Argument(["--TEST-MODE", "probe"], "--test-mode") is null,
            "Argument takes the token after an exact switch and null without one");
        Check(Path.IsPathFullyQualified(@"D:\CyreMex") && Path.IsPathFullyQualified(@"\\server\share") &&
            !Path.IsPathFullyQualified(@"D:CyreMex") && !Path.IsPathFullyQualified(@"\CyreMex") &&
            !Path.IsPathFullyQualified("relative"),
            "IsPathFullyQualified accepts drive and UNC roots only");
        Check("a-B-b".Replace("b", "c", StringComparison.Ordinal) == "a-B-c" &&
            "a-B-b".Replace("b", "c", StringComparison.OrdinalIgnoreCase) == "a-c-c",
            "Replace honours the comparison");
        using (var source = new System.Security.Cryptography.RSACryptoServiceProvider(2048))
        using (var imported = System.Security.Cryptography.RSA.Create()) {
            imported.ImportSubjectPublicKeyInfo(SubjectPublicKeyInfo(source.ExportParameters(false)), out var read);
            var data = new byte[] { 1, 2, 3 };
            var signature = source.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            Check(imported.KeySize == 2048 && imported.VerifyData(data, signature,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1) &&
                Throws<System.Security.Cryptography.CryptographicException>(() =>
                    imported.ImportSubjectPublicKeyInfo([0x30, 0x03, 0x02, 0x01, 0x01], out _)),
                "ImportSubjectPublicKeyInfo reads an RSA key and refuses other encodings");
        }
        return Task.CompletedTask;
    }

    /// <summary>DER SubjectPublicKeyInfo of an RSA public key, as a publisher exports it.</summary>
    internal static byte[] SubjectPublicKeyInfo(System.Security.Cryptography.RSAParameters key) {
        static byte[] Der(byte tag, byte[] value) {
            var length = value.Length < 0x80 ? new[] { (byte)value.Length }
                : value.Length < 0x100 ? new byte[] { 0x81, (byte)value.Length }
                : new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length };
            return [tag, .. length, .. value];
        }
        static byte[] Integer(byte[] value) => Der(0x02, value[0] >= 0x80 ? [0, .. value] : value);
        var algorithm = Der(0x30, [0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00]);
        var publicKey = Der(0x30, [.. Integer(key.Modulus!), .. Integer(key.Exponent!)]);
        return Der(0x30, [.. algorithm, .. Der(0x03, [0, .. publicKey])]);
    }
}
