/*
 * The launch cover laid over the kitchen while it opens: a ring painted on a Windows Forms timer
 * fills once under the product name, then keeps turning until the kitchen reports ready.
 * AnimationCompleted is raised once, only after the ring has filled and SetKitchenReady(true) was
 * called, because MainForm's handler also ends the startup readiness wait.
 */
namespace CyreMex.Windows;

internal sealed class LaunchAnimationControl : Control
{
    /// <summary>Ticks the ring takes to fill: 60 ticks of 16 ms, about one second.</summary>
    private const int FillFrames = 60;
    private static readonly Color Accent = Color.FromArgb(30, 110, 69);
    private static readonly Color Track = Color.FromArgb(235, 247, 239);
    private static readonly Font Title = new("Segoe UI", 16F);
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 16 };
    private int frame;
    private bool ready;
    private bool completed;

    /// <summary>True when Windows' animation effects are turned off.</summary>
    internal static bool MotionDisabled =>
        !SystemInformation.UIEffectsEnabled || !SystemInformation.IsMinimizeRestoreAnimationEnabled;

    internal event EventHandler? AnimationCompleted;

    internal LaunchAnimationControl()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        timer.Tick += (_, _) =>
        {
            frame++;
            Invalidate();
            CompleteWhenDue();
        };
    }

    /// <summary>Plays the animation from its first frame.</summary>
    internal void StartAnimation()
    {
        if (completed) return;
        frame = 0;
        timer.Start();
    }

    /// <summary>
    /// A new document sets false again; true completes the cover at once if the ring has filled,
    /// otherwise as soon as it has.
    /// </summary>
    internal void SetKitchenReady(bool ready)
    {
        this.ready = ready;
        CompleteWhenDue();
    }

    private void CompleteWhenDue()
    {
        if (completed || !ready || frame < FillFrames) return;
        completed = true;
        timer.Stop();
        // Raised last: the handler removes and disposes this control.
        AnimationCompleted?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var size = Math.Min(96, Math.Min(Width, Height) / 3);
        if (size < 16) return;
        var ring = new Rectangle((Width - size) / 2, (Height - size) / 2 - 24, size, size);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var track = new Pen(Track, 8F))
            e.Graphics.DrawEllipse(track, ring);
        using (var arc = new Pen(Accent, 8F) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
        {
            // The ring fills clockwise from the top, then a quarter arc keeps turning.
            if (frame < FillFrames) e.Graphics.DrawArc(arc, ring, -90F, Math.Max(1F, 360F * frame / FillFrames));
            else e.Graphics.DrawArc(arc, ring, (frame - FillFrames) * 6 % 360 - 90F, 90F);
        }
        TextRenderer.DrawText(e.Graphics, AppConfiguration.ProductName, Title,
            new Rectangle(0, ring.Bottom + 20, Width, 40), Accent, TextFormatFlags.HorizontalCenter);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
