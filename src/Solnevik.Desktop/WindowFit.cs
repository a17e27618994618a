/*
 * Sizes and places WinForms windows inside a screen's working area, rescales forms and their
 * control trees for display DPI, and works out a zoom and viewport for a fixed 1024x768 page.
 * Apply fits the wanted size to the primary working area and then ScaleForDpi waits for the form's
 * Load event, where ScaleLayout scales the controls, applies the scaled size and recenters the
 * window. A ConditionalWeakTable records scaled controls, so controls added later through
 * ControlAdded handlers are scaled once and existing ones are skipped.
 */
using System.Runtime.CompilerServices;

namespace Solnevik.Desktop;

internal static class WindowFit
{
    internal const int Margin = 16;
    internal const int PageWidth = 1024;
    internal const int PageHeight = 768;
    internal const double MinimumZoom = 0.5;

    /// <summary>
    /// Each side is capped at the area minus a 16-pixel margin on both edges but never goes below
    /// 320x240; wanted 1200x900 in a 1280x800 area gives 1200x768.
    /// </summary>
    internal static System.Drawing.Size Fit(System.Drawing.Size wanted, System.Drawing.Rectangle area) =>
        new(Math.Max(320, Math.Min(wanted.Width, area.Width - Margin * 2)), Math.Max(240, Math.Min(wanted.Height, area.Height - Margin * 2)));

    internal static void Apply(System.Windows.Forms.Form form, System.Drawing.Size wanted, System.Drawing.Size minimum)
    {
        Apply(form, wanted, minimum, PrimaryArea);
        ScaleForDpi(form, wanted, minimum);
    }

    internal static void Apply(System.Windows.Forms.Form form, System.Drawing.Size wanted, System.Drawing.Size minimum, System.Drawing.Rectangle area)
    {
        var size = Fit(wanted, area);
        // The minimum is capped at the fitted size so MinimumSize never exceeds Size on a small
        // screen.
        form.MinimumSize = new System.Drawing.Size(Math.Min(minimum.Width, size.Width), Math.Min(minimum.Height, size.Height));
        form.Size = size;
        form.MaximumSize = System.Drawing.Size.Empty;
    }

    static System.Drawing.Rectangle PrimaryArea =>
        (System.Windows.Forms.Screen.PrimaryScreen ?? System.Windows.Forms.Screen.AllScreens[0]).WorkingArea;

    /// <summary>
    /// A DPI of zero or less counts as 96 and gives factor 1; 144 DPI gives 1.5.
    /// </summary>
    internal static float Factor(int dpi) =>
        dpi <= 0 ? 1f : dpi / 96f;

    internal static int Scale(int pixels, float factor) =>
        (int)Math.Round(pixels * factor);

    internal static System.Drawing.Size Scale(System.Drawing.Size size, float factor) =>
        new(Scale(size.Width, factor), Scale(size.Height, factor));

    static readonly ConditionalWeakTable<System.Windows.Forms.Control, object> Scaled = new();

    // Scale parent before children, and never scale material that was already scaled.
    internal static void ScaleForDpi(System.Windows.Forms.Form form, System.Drawing.Size? wanted = null, System.Drawing.Size? minimum = null) =>
        form.Load += (_, _) =>
        {
            var factor = Factor(form.DeviceDpi);
            // Factors within 1% of 1 leave the layout unscaled.
            if (Math.Abs(factor - 1f) < 0.01f) return;
            var area = (form.Owner is { } owner ? System.Windows.Forms.Screen.FromControl(owner) : System.Windows.Forms.Screen.PrimaryScreen
                ?? System.Windows.Forms.Screen.AllScreens[0]).WorkingArea;
            ScaleLayout(form, factor, wanted ?? form.Size, minimum ?? form.MinimumSize, area);
        };

    internal static void ScaleLayout(System.Windows.Forms.Form form, float factor, System.Drawing.Size wanted,
        System.Drawing.Size minimum, System.Drawing.Rectangle area)
    {
        form.SuspendLayout();
        try
        {
            // Only top-level controls are passed to Control.Scale, which also scales their
            // children; Mark then records the whole subtree so nested controls are not scaled a
            // second time.
            foreach (System.Windows.Forms.Control control in form.Controls) ScaleTree(control, factor);
        }
        finally { form.ResumeLayout(performLayout: true); }
        Hook(form, factor);
        Apply(form, Scale(wanted, factor), Scale(minimum, factor), area);
        // Only CenterParent with an owner centers on the owner's bounds; otherwise the working
        // area is used. The clamp keeps the window inside the area, and pins it to the left or top
        // edge if it is larger.
        var owner = Equals(form.StartPosition, System.Windows.Forms.FormStartPosition.CenterParent) && form.Owner is { } parent ? parent.Bounds : area;
        if (form.StartPosition is System.Windows.Forms.FormStartPosition.CenterScreen or System.Windows.Forms.FormStartPosition.CenterParent)
            form.Location = new System.Drawing.Point(
                Math.Clamp(owner.Left + (owner.Width - form.Width) / 2, area.Left, Math.Max(area.Left, area.Right - form.Width)),
                Math.Clamp(owner.Top + (owner.Height - form.Height) / 2, area.Top, Math.Max(area.Top, area.Bottom - form.Height)));
    }

    static void ScaleTree(System.Windows.Forms.Control control, float factor)
    {
        if (Scaled.TryGetValue(control, out _)) return;
        control.Scale(new System.Drawing.SizeF(factor, factor));
        Mark(control, factor);
    }

    static void Mark(System.Windows.Forms.Control control, float factor)
    {
        // A failed TryAdd means the control is already marked, which stops the recursion and
        // avoids attaching a second handler.
        if (!Scaled.TryAdd(control, factor)) return;
        if (control is System.Windows.Forms.ListView list)
            foreach (System.Windows.Forms.ColumnHeader column in list.Columns)
                if (column.Width > 0) column.Width = Scale(column.Width, factor);
        Hook(control, factor);
        foreach (System.Windows.Forms.Control child in control.Controls) Mark(child, factor);
    }

    static void Hook(System.Windows.Forms.Control container, float factor) =>
        container.ControlAdded += (_, e) => { if (e.Control is { } added) ScaleTree(added, factor); };

    internal static double PageZoom(int width, int height, int dpi)
    {
        if (width <= 0 || height <= 0 || dpi <= 0) return 1;
        var scale = dpi / 96d;
        // The fit is floored to three decimals: 1920x1080 at 144 DPI gives min(1.25, 0.9375),
        // stored as 0.937.
        var fit = Math.Floor(Math.Min(width / (PageWidth * scale), height / (PageHeight * scale)) * 1000) / 1000;
        // The zoom stays between max(1/scale, 0.5) and 1, so 0.937 stands, while a tiny window at
        // 144 DPI gets 0.667.
        return Math.Min(1, Math.Max(fit, Math.Max(1 / scale, MinimumZoom)));
    }

    /// <summary>
    /// The 1e-6 keeps quotients that land just below a whole number from flooring down; 1920 pixels
    /// at 144 DPI and zoom 1 gives 1280.
    /// </summary>
    internal static System.Drawing.Size PageViewport(int width, int height, int dpi, double zoom) =>
        new((int)Math.Floor(width / (dpi / 96d * zoom) + 1e-6), (int)Math.Floor(height / (dpi / 96d * zoom) + 1e-6));
}
