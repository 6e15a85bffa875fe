using System.Windows;
using System.Windows.Threading;

namespace SELRIVANConsole;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Keep the app usable if anything slips past per-action guards
        // (auto-connect, timers, background parsers).
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                Current.MainWindow?.Activate();
            }
            catch
            {
                // ignore
            }

            // Marking the exception handled keeps the dispatcher running instead of letting WPF
            // shut the application down.
            args.Handled = true;
        };

        base.OnStartup(e);
    }
}
