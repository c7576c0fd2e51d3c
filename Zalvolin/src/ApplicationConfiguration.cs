/*
 * Sets process-wide Windows Forms defaults: visual styles, GDI text rendering, DPI-unaware mode
 * and an 8.25-point default font.
 */
using System.Drawing;

namespace Zalvolin;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.DpiUnaware);
        Application.SetDefaultFont(new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point));
    }
}
