namespace SolmeLor;

/// <summary>
/// What the .NET 6+ Windows Forms SDK generates for Start.Main, written out for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
