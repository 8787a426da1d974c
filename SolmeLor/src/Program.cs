/*
 * Starts the application as a single instance. A later start signals the named event so the
 * running instance shows itself, then exits. The first start clears leftovers, routes unhandled
 * exceptions to the error log and runs the main window on its data folder.
 */
using SolmeLor.Kern;

namespace SolmeLor;

static class Start
{
    [STAThread]
    static void Main()
    {
        // Einmalig pro Benutzer. Zweiter Start: die erste Instanz zeigt sich.
        using var einmal = new Mutex(true, "Local\\SolmeLor-Einmal", out bool erste);
        // The mutex stays owned until Main returns. Failures to signal are ignored.
        if (!erste)
        {
            try
            {
                if (EventWaitHandle.TryOpenExisting("Local\\SolmeLor-Zeigen", out var ereignis))
                { ereignis.Set(); ereignis.Dispose(); }
            }
            catch { }
            return;
        }
        Aktualisierung.ResteAufraeumen();
        ApplicationConfiguration.Initialize();
        try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); } catch { }
        Application.ThreadException += (_, a) => Programm.Fehlerprotokoll("Unbehandelt: " + a.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Programm.Fehlerprotokoll("Unbehandelt: " + a.ExceptionObject);
        Application.Run(new Hauptfenster(Programm.Datenordner()));
    }
}
