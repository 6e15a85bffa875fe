/*
 * WPF user control with no logic beyond loading its XAML-defined layout.
 */
using System.Windows.Controls;

namespace SELRIVANConsole.Views;

public partial class CalibrationView : UserControl
{
    /// <summary>
    /// InitializeComponent must run first to build the XAML elements.
    /// </summary>
    public CalibrationView() { InitializeComponent(); }
}
