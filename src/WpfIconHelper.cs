/*
 * Gives a WPF window the icon associated with the running executable, converted once to a
 * BitmapSource and cached in a static field. Any failure is swallowed and leaves the window's icon
 * unchanged. A null result from loading is tried again on the next call to Apply.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace TagWatch;

internal static class WpfIconHelper
{
    private static BitmapSource? _cached;

    internal static void Apply(Window window)
    {
        try
        {
            _cached ??= Load();
            if (_cached is not null)
                window.Icon = _cached;
        }
        catch { }
    }

    private static BitmapSource? Load()
    {
        using var icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        return icon is null ? null : Imaging.CreateBitmapSourceFromHIcon(
            icon.Handle,
            Int32Rect.Empty,
            BitmapSizeOptions.FromEmptyOptions());
    }
}
