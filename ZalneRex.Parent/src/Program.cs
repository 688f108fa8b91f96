/*
 * Starts the Windows Forms app by applying the application configuration, then runs the admin
 * utility form's message loop.
 */
using System.Runtime.Versioning;

namespace ZalneRex.Parent;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new AdminUtilityForm());
    }
}
