// Stand-in for the WPF UI control library (xmlns http://schemas.lepo.co/wpfui/2022/xaml), which the
// package registry does not serve. It holds only the controls that TagWatch's XAML uses, built on
// WPF's own controls.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>
/// Inherits WPF's default Button style, so it looks and behaves like a plain Button.
/// </summary>
public class Button : System.Windows.Controls.Button
{
}

/// <summary>
/// WPF's PasswordBox is sealed, so the masked entry is wrapped. KeyDown bubbles up from the entry
/// to this control; Focus is passed down to it.
/// </summary>
public class PasswordBox : System.Windows.Controls.UserControl
{
    private readonly System.Windows.Controls.PasswordBox _entry = new();

    public PasswordBox() => Content = _entry;

    public string Password
    {
        get => _entry.Password;
        set => _entry.Password = value;
    }

    public new bool Focus() => _entry.Focus();
}
