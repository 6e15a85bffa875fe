/*
 * User guide window: loads its XAML layout, applies the dark title bar, and closes when
 * Close_Click fires.
 */
using System.Windows;
using SELRIVANConsole.Services;

namespace SELRIVANConsole.Views;

public partial class UserGuideWindow : Window
{
    public UserGuideWindow()
    {
        InitializeComponent();
        WindowChromeHelper.ApplyDarkTitleBar(this);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
