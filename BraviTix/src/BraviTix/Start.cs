using BraviTix.Kern;
using System;
using System.Threading;
using System.Windows.Forms;
namespace BraviTix;

/// <summary>
/// Entry point for one program instance per session; a named mutex in the Local namespace decides
/// which start is the first.
/// </summary>
static class Start
{
  // Ein zweiter Start soll nicht ein zweites Programm oeffnen – der eine Mutex erkennt den Zweiten.
  [STAThread]
  static void Main()
  {
    using Mutex mutex = new(true, "Local\\BRAVITIX-Einmal", out bool erster);
    if (!erster) {
      // Der erste Start soll sich zeigen.
      try {
        // The first start may not have created the event yet; then the signal is skipped and this
        // start still ends.
        if (EventWaitHandle.TryOpenExisting("Local\\BRAVITIX-Zeigen", out EventWaitHandle anz)) {
          anz.Set(); anz.Dispose();
        }
      } catch { }
      return;
    }
    // Runs before any window exists.
    Aktualisierung.ResteAufraeumen();
    ApplicationConfiguration.Initialize();
    // Unbehandelte Fehler abfangen und protokollieren.
    try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); } catch { }
    Application.ThreadException += (_, a) => Programm.Fehlerprotokoll("Unbehandelt: " + a.Exception);
    AppDomain.CurrentDomain.UnhandledException += (_, a) => Programm.Fehlerprotokoll("Unbehandelt: " + a.ExceptionObject);
    Application.Run(new Hauptfenster(Programm.Datenordner()));
  }
}
