/*
 * Only loads its XAML layout; there is no other code-behind.
 */
using System.Windows.Controls;

namespace SELRIVANConsole.Views;

public partial class UpdatesView : UserControl
{
    public UpdatesView()
    {
        InitializeComponent();
    }
}
