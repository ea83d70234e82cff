/*
 * Shows a progress window with no close control while the update helper works; Describe lets a
 * worker thread change its message.
 */
namespace CyreMex.Windows;

internal sealed class ContentApplyingForm : Form
{
    private readonly Label notice = new()
    {
        Dock = DockStyle.Fill,
        Padding = new Padding(20),
        Font = new Font("Segoe UI", 11),
        Text = "Preparing the verified changes-only update…"
    };

    internal ContentApplyingForm()
    {
        Text = "CyreMex updates";
        Width = 520;
        Height = 200;
        ControlBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(notice);
    }

    /// <summary>
    /// Posts to the UI thread; text sent before the handle exists or after disposal is dropped.
    /// </summary>
    internal void Describe(string text)
    {
        if (!IsDisposed && IsHandleCreated) BeginInvoke(() => notice.Text = text);
    }
}
