/*
 * Attached behavior that turns on numeric commit-or-restore editing for a TextBox when
 * RestoreOnEmpty is set to true. Gaining keyboard focus records the current text in a private
 * attached property. Pressing Enter or losing focus runs CommitOrRestore. If the text parses as a
 * float, it is pushed to the binding source, a TuningViewModel gets the chance to clamp it, and
 * the text is refreshed. Otherwise the recorded text is put back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SELRIVANConsole.ViewModels;

namespace SELRIVANConsole.Behaviors;

/// <summary>
/// Attach to a TextBox bound to a numeric TwoWay property.
/// Commits the value only on valid Enter / valid focus-loss, so the model
/// never holds a half-typed or bogus number. On an invalid commit the text
/// is restored to the value present when editing started.
/// </summary>
public static class NumericTextBoxBehavior
{
    /// <summary>
    /// Despite its name, this switch turns on the whole behavior: true subscribes the focus and
    /// Enter handlers and false removes them; WPF runs the callback only when the value actually
    /// changes.
    /// </summary>
    public static readonly DependencyProperty RestoreOnEmptyProperty =
        DependencyProperty.RegisterAttached(
            "RestoreOnEmpty", typeof(bool), typeof(NumericTextBoxBehavior),
            new PropertyMetadata(false, OnRestoreOnEmptyChanged));

    // Captured when the field gains keyboard focus.
    private static readonly DependencyProperty EditStartTextProperty =
        DependencyProperty.RegisterAttached(
            "EditStartText", typeof(string), typeof(NumericTextBoxBehavior), new PropertyMetadata(null));

    public static bool GetRestoreOnEmpty(DependencyObject obj) => (bool)obj.GetValue(RestoreOnEmptyProperty);
    public static void SetRestoreOnEmpty(DependencyObject obj, bool value) => obj.SetValue(RestoreOnEmptyProperty, value);

    private static void OnRestoreOnEmptyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox tb)
            return;
        if ((bool)e.NewValue)
        {
            tb.GotKeyboardFocus += OnGotKeyboardFocus;
            tb.LostKeyboardFocus += OnLostKeyboardFocus;
            tb.PreviewKeyDown += OnPreviewKeyDown;
        }
        else
        {
            tb.GotKeyboardFocus -= OnGotKeyboardFocus;
            tb.LostKeyboardFocus -= OnLostKeyboardFocus;
            tb.PreviewKeyDown -= OnPreviewKeyDown;
        }
    }

    private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox tb)
            return;
        // A null Text is stored as an empty string, so a later restore never assigns null.
        tb.SetValue(EditStartTextProperty, tb.Text ?? "");
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter is intercepted; every other key reaches the TextBox normally.
        if (e.Key != Key.Enter || sender is not TextBox tb)
            return;
        CommitOrRestore(tb);
        // Moving focus raises LostKeyboardFocus, so CommitOrRestore runs a second time on text
        // that has already been committed or restored.
        tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        // Marking Enter handled keeps the TextBox and any default button from also acting on it.
        e.Handled = true;
    }

    private static void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox tb)
            CommitOrRestore(tb);
    }

    private static void CommitOrRestore(TextBox tb)
    {
        string start = tb.GetValue(EditStartTextProperty) as string ?? "";
        string current = tb.Text ?? "";
        var bindingExpr = tb.GetBindingExpression(TextBox.TextProperty);

        // Valid text is written to the source first, then the view model clamps, then UpdateTarget
        // shows whatever value the view model ended up holding.
        if (IsValidNumericText(current))
        {
            bindingExpr?.UpdateSource();
            if (tb.DataContext is TuningViewModel vm)
                vm.CommitStageFieldClamps();
            bindingExpr?.UpdateTarget();
            return;
        }

        // Invalid text, such as "12a" typed over "10", is replaced by the recorded "10" before the
        // binding is pushed and re-read.
        if (!string.Equals(current, start, StringComparison.Ordinal))
            tb.Text = start;
        bindingExpr?.UpdateSource();
        bindingExpr?.UpdateTarget();
    }

    private static bool IsValidNumericText(string text)
    {
        // Empty or whitespace-only text counts as invalid, so clearing the field brings back the
        // value it had when focus arrived.
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // The current culture is tried first and invariant second, so "1.5" is still accepted
        // where the culture's decimal separator is a comma; with AllowThousands, the invariant
        // parse reads "1,500" as 1500.
        return float.TryParse(
                   text.Trim(),
                   NumberStyles.Float | NumberStyles.AllowThousands,
                   CultureInfo.CurrentCulture,
                   out _)
               || float.TryParse(
                   text.Trim(),
                   NumberStyles.Float | NumberStyles.AllowThousands,
                   CultureInfo.InvariantCulture,
                   out _);
    }
}
