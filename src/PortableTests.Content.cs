namespace CyreMex.Windows;

internal static partial class PortableTests {
    private static Task ContentChecks(string folder) {
        return Task.CompletedTask;
    }
}
