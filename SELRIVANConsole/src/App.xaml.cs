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

            // The failure is still told: a line in the console's log and the full exception in
            // the support log.
            if (Current.MainWindow?.DataContext is ViewModels.MainViewModel vm)
            {
                vm.Log.Error("Something went wrong: " + args.Exception.Message);
                vm.Log.Detail("Unhandled exception: " + args.Exception);
            }

            // Marking the exception handled keeps the dispatcher running instead of letting WPF
            // shut the application down.
            args.Handled = true;
        };

        base.OnStartup(e);
    }
}
