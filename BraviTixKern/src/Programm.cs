// BRAVITIX — Programmdaten: Version, Name und Adressen.
namespace BraviTix.Kern;

public static class Programm
{
    public const string Version = "0.1.1";
    public const string Name = "BRAVITIX";
    public const string Produkt = "bravitix";
    public const string Shop = "https://vendor.example/product/sftp-app/";
    public const string Feedback = "https://vendor.example/sftp-app-feedback/";

    /// <summary>Hier liegen alle Zugangsdaten und Merker — je Betriebssystem-
    /// Benutzer. Eine Umgebungsvariable (BRAVITIX_DATEN) kann einen anderen
    /// Ordner setzen.</summary>
    public static string Datenordner() {
        // A set BRAVITIX_DATEN wins; an empty value counts as unset.
        var ordner = Environment.GetEnvironmentVariable("BRAVITIX_DATEN");
        if (string.IsNullOrEmpty(ordner))
            ordner = Path.Combine(
                Environment.GetFolderPath(OperatingSystem.IsMacOS()
                    ? Environment.SpecialFolder.LocalApplicationData
                    : Environment.SpecialFolder.ApplicationData),
                Name);
        // Creates the folder on every call, so callers can write into it at once.
        Directory.CreateDirectory(ordner);
        return ordner;
    }

    /// <summary>Ein Fehler im Programm selbst — kleines Protokoll mit
    /// höchstens 300 Zeilen.</summary>
    public static void Fehlerprotokoll(string text) {
        // Logging must never raise a second error, so any failure is swallowed.
        try {
            var datei = Path.Combine(Datenordner(), "fehler.log");
            var zeilen = File.Exists(datei) ? File.ReadAllLines(datei).ToList() : new List<string>();
            zeilen.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + Version + "  "
                       + text.Replace("\r", " ").Replace("\n", " "));
            // Keeps the newest 300 lines, e.g. 301 lines drop the oldest one.
            if (zeilen.Count > 300) zeilen = zeilen.Skip(zeilen.Count - 300).ToList();
            File.WriteAllLines(datei, zeilen);
        } catch { }
    }
}
