/*
 * Starts the launcher in one of two ways. With exactly two arguments, the first being the update
 * flag, it finishes a launcher update and exits with code 0 on success or 1 on failure. Otherwise
 * it opens the main window. An already-running launcher ends quietly with code 0, and any other
 * startup error is shown before exiting with code 1.
 */
using System.Windows;
using WiLauncher.Core;

namespace WiLauncher;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args.Length == 2 && e.Args[0] == "--apply-launcher-update")
        {
            // No window opens in this mode, so the process ends only through the explicit
            // `Shutdown` calls with their exit codes.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                var result = await LauncherUpdateWorker.ApplyAsync(e.Args[1]);
                Shutdown(result.Succeeded ? 0 : 1);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się zakończyć aktualizacji WiLauncher.\n" + ex.Message,
                    "Aktualizacja WiLauncher", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
            return;
        }

        try
        {
            MainWindow = new MainWindow();
            MainWindow.Show();
        }
        catch (LauncherAlreadyRunningException)
        {
            // A launcher that is already running is not treated as an error: exit code 0 and no
            // message.
            Shutdown(0);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Nie udało się uruchomić WiLauncher.\n" + ex.Message,
                "WiLauncher", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}

/// <summary>
/// Startup catches this type separately, so the process exits quietly with code 0.
/// </summary>
internal sealed class LauncherAlreadyRunningException : Exception;
