using System.Windows;

namespace TagWatch;

/// <summary>
/// The start: App.xaml opens MainWindow, which runs the rest of the program.
/// </summary>
public partial class App : Application
{
}
