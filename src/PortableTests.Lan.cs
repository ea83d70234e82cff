namespace CyreMex.Windows;

internal static partial class PortableTests {
    private static Task LanChecks(string folder) {
        return Task.CompletedTask;
    }
}
