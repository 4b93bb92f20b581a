using System.Collections.Concurrent;
using WinForms = System.Windows.Forms;

namespace TagWatch;

/// <summary>
/// Types item codes into the program in front, as a barcode scanner would. One STA worker types the
/// codes in order, so a long code never holds up the window and the clipboard can be used.
/// </summary>
public sealed class KeyboardEmitter : IDisposable
{
    private readonly BlockingCollection<string> _codes = new();

    public KeyboardEmitter()
    {
        var worker = new Thread(Run) { IsBackground = true, Name = "KeyboardEmitter" };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    /// <summary>
    /// Pause between key presses in KeyByKey mode.
    /// </summary>
    public TimeSpan Delay { get; set; } = TimeSpan.FromMilliseconds(AppSettings.Current.KeyboardDelayMs);

    public void Emit(string itemCode) => _codes.Add(itemCode);

    private void Run()
    {
        foreach (var code in _codes.GetConsumingEnumerable())
        {
            try
            {
                switch (AppSettings.Current.EmissionMode)
                {
                    case EmissionMode.KeyByKey:
                        foreach (char c in code)
                        {
                            WinForms.SendKeys.SendWait(Escape(c));
                            Thread.Sleep(Delay);
                        }
                        WinForms.SendKeys.SendWait("{ENTER}");
                        break;
                    case EmissionMode.ClipboardEnter:
                        WinForms.Clipboard.SetText(code);
                        WinForms.SendKeys.SendWait("^v{ENTER}");
                        break;
                    case EmissionMode.ClipboardOnly:
                        WinForms.Clipboard.SetText(code);
                        break;
                }
                ScanBeep.Play();
            }
            catch (Exception)
            {
                // A busy clipboard or a refused key press loses this code, not the worker.
            }
        }
    }

    /// <summary>
    /// SendKeys reads these characters as commands; in braces they are typed as themselves.
    /// </summary>
    private static string Escape(char c) => "+^%~(){}[]".Contains(c) ? "{" + c + "}" : c.ToString();

    public void Dispose() => _codes.CompleteAdding();
}
