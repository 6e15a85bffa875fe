/*
 * Main window that gets the dark title bar when it is built. Its Help handler keeps at most one
 * user guide window open and brings an open one to the front instead of opening another.
 */
using System.Windows;
using SELRIVANConsole.Services;
using SELRIVANConsole.Views;

namespace SELRIVANConsole;

public partial class MainWindow : Window
{
    private UserGuideWindow? _guideWindow;

    public MainWindow()
    {
        InitializeComponent();
        WindowChromeHelper.ApplyDarkTitleBar(this);
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        if (_guideWindow != null && _guideWindow.IsLoaded)
        {
            _guideWindow.Activate();
            return;
        }

        _guideWindow = new UserGuideWindow { Owner = this };
        // Clearing the field when the guide closes makes the next Help click build a new window.
        _guideWindow.Closed += (_, _) => _guideWindow = null;
        _guideWindow.Show();
    }
}
