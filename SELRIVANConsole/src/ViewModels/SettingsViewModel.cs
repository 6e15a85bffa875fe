namespace SELRIVANConsole.ViewModels;

/// <summary>Settings page: where the support log is written.</summary>
public sealed class SettingsViewModel
{
    public SettingsViewModel(MainViewModel main)
    {
        LogDirectory = main.Log.LogDirectory;
        SupportLogPath = main.Log.SupportLogPath;
    }

    public string LogDirectory { get; }
    public string SupportLogPath { get; }
}
