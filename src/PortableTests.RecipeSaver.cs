namespace CyreMex.Windows;

internal static partial class PortableTests {
    private static Task RecipeSaverChecks(string folder) {
        return Task.CompletedTask;
    }
}
