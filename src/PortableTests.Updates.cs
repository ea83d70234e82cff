namespace CyreMex.Windows;

internal static partial class PortableTests {
    private static Task UpdateChecks(string folder) {
        return Task.CompletedTask;
    }
}
