namespace CyreMex.Windows;

internal static partial class PortableTests {
    private static Task ShellChecks(string folder) {
        return Task.CompletedTask;
    }
}
