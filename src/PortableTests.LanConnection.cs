namespace CyreMex.Windows;

internal static partial class PortableTests {
    private static Task LanConnectionChecks(string folder) {
        return Task.CompletedTask;
    }
}
