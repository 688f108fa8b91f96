/*
 * Turns on visual styles and GDI+ text rendering before any form or control is created.
 */
#pragma warning disable CA1050, CA1416
using System.Windows.Forms;
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
