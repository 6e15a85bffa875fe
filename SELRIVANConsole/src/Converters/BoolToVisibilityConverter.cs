/*
 * WPF binding converters that turn booleans into Visibility or negate them. Only a boxed true
 * counts as true, so null or non-bool values take the false branch.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SELRIVANConsole.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Only Visible maps back to true; Hidden and Collapsed both give false.
    /// </summary>
    public object ConvertBack(object value, Type t, object parameter, CultureInfo culture) =>
        value is Visibility v && v == Visibility.Visible;
}

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Hidden and Collapsed map back to true.
    /// </summary>
    public object ConvertBack(object value, Type t, object parameter, CultureInfo culture) =>
        !(value is Visibility v && v == Visibility.Visible);
}

public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type t, object parameter, CultureInfo culture) =>
        value is not true;
    /// <summary>
    /// Negation is its own inverse, so both directions match; null gives true.
    /// </summary>
    public object ConvertBack(object value, Type t, object parameter, CultureInfo culture) =>
        value is not true;
}
