/*
 * Asks for a PIN and sets Unlocked only when AppSettings accepts it, via the button or Enter. A
 * wrong PIN shows the error text, clears the box and refocuses it.
 */
using System.Windows;
using System.Windows.Input;

namespace TagWatch;

public partial class PinDialog : Window
{
    /// <summary>
    /// Stays false when the dialog is cancelled or closed without a correct PIN.
    /// </summary>
    public bool Unlocked { get; private set; }

    public PinDialog()
    {
        InitializeComponent();
        Loaded += async (s, e) =>
        {
            PinBox.Focus();
            await Task.Delay(250);
            InvalidateVisual();
            UpdateLayout();
        };
    }

    private void Unlock_Click(object sender, RoutedEventArgs e) => TryUnlock();

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void PinBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            TryUnlock();
    }

    private void TryUnlock()
    {
        if (AppSettings.Current.CheckPin(PinBox.Password))
        {
            Unlocked = true;
            Close();
        }
        else
        {
            ErrorText.Visibility = Visibility.Visible;
            PinBox.Password = string.Empty;
            PinBox.Focus();
        }
    }
}
