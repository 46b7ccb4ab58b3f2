/*
 * Runs the engine's CleanupPreviousUpdateBackup before any window opens, then shows MainForm as
 * the main window.
 */
namespace ArenaPvPLauncher;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        LauncherEngine.CleanupPreviousUpdateBackup();
        Application.Run(new MainForm());
    }
}
