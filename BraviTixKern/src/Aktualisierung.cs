using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BraviTix.Kern;

/// <summary>Das Update: prueft die unterschriebene Angabe zur neuen Version,
/// laedt das Setup von der eigenen Seite, prueft dessen Pruefsumme und startet es.
/// Gibt es zur Lizenz ein eigenes Paket, wird dieses statt des oeffentlichen geladen.</summary>
public sealed class Aktualisierung
{
    private readonly Lizenz lizenz;
    private bool laeuft;
    private string geprueftPfad = "";
    private string geprueftSha = "";

    public Aktualisierung(Lizenz l) { lizenz = l; }

    /// <summary>Der Ordner fuer das Setup im Temp-Verzeichnis.</summary>
    private const string UpdateOrdnerName = "bravitix-update";

    public static string UpdateOrdner
        => Path.Combine(Path.GetTempPath(), UpdateOrdnerName);

    /// <summary>Wirft Setup-Reste frueherer Updates weg und entfernt den Ordner,
    /// wenn er danach leer ist.</summary>
    public static void ResteAufraeumen()
    {
        try
        {
            var ordner = UpdateOrdner;
            if (!Directory.Exists(ordner)) return;
            foreach (var datei in Directory.GetFiles(ordner))
            {
                // Each file is deleted on its own so one locked file does not stop the rest; the
                // folder is only removed when it is empty afterwards.
                try { File.Delete(datei); } catch { }
            }
            try
            {
                if (!Directory.EnumerateFileSystemEntries(ordner).Any()) Directory.Delete(ordner);
            }
            catch { }
        }
        catch { }
    }

    /// <summary>True, wenn die Adresse per https auf die eigene Seite zeigt.</summary>
    private static bool EigeneAdresse(Uri u)
        => u.Scheme == "https" && (u.Host == "hersteller.example" || u.Host == "www.hersteller.example");
    /// <summary>version-a &gt; version-b, numerisch verglichen.</summary>
    public static bool Neuer(string a, string b)
    {
        // Each part keeps only its leading digits and becomes 0 if none, so "1.2.3-beta" reads as
        // 1,2,3 and "1.x" as 1,0.
        int[] T(string v) => v.Split('.').Select(x => int.TryParse(new string(x.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
        var x = T(a); var y = T(b);
        // Missing parts count as 0, so "1.2" and "1.2.0" are equal and Neuer returns false for
        // both orders.
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var p = i < x.Length ? x[i] : 0;
            var q = i < y.Length ? y[i] : 0;
            if (p != q) return p > q;
        }
        return false;
    }
    // ------------------------------------------------------------------
    /// <summary>Prueft die beglaubigte Angabe zur neuen Version und liefert
    /// Version, Pruefsumme und Link. Ungeprueft wird nichts angenommen.</summary>
    public (bool ok, string fehler, string version, string sha, string link) Planung()
    {
        var (versionJson, bestaetigt) = lizenz.VersionsAuskunft();
        if (versionJson == "" || bestaetigt == "")
            return (false, "Der Server hat keine beglaubigte Angabe zur neuen Version geliefert.", "", "", "");
        if (!Lizenz.SignaturPruefen(versionJson, bestaetigt))
            return (false, "Die Angabe zur neuen Version trägt keine gültige Unterschrift.", "", "", "");
        JsonObject? v;
        try { v = JsonNode.Parse(versionJson) as JsonObject; } catch { v = null; }
        if (v is null) return (false, "Die Angabe zur neuen Version ist unlesbar.", "", "", "");

        // Eine gueltig unterschriebene Angabe fuer ein anderes Produkt zaehlt nicht.
        if ((string?)v["produkt"] is string pr && pr.Length > 0 && pr != Programm.Produkt)
            return (false, "Die Angabe gehört zu einem anderen Programm.", "", "", "");

        // Lower-casing first lets an upper-case hex digest pass the pattern and compare equal to
        // the lower-case hashes computed in Starten and Holen.
        var sha = ((string?)v["sha256"] ?? "").ToLowerInvariant();
        if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$"))
            return (false, "In der Angabe fehlt eine brauchbare Prüfsumme.", "", "", "");

        if (!Uri.TryCreate((string?)v["downloadUrl"] ?? "", UriKind.Absolute, out var u) || !EigeneAdresse(u))
            return (false, "Die Adresse der neuen Version zeigt nicht auf hersteller.example.", "", "", "");

        return (true, "", (string?)v["version"] ?? "", sha, u.ToString());
    }

    // ------------------------------------------------------------------

    /// <summary>Fragt mit den Lizenzangaben nach einem eigenen Paket. Liefert null,
    /// wenn es keines gibt oder die Adresse nicht auf die eigene Seite zeigt.</summary>
    private async Task<string?> LizenzLink()
    {
        var parameter = lizenz.UpdateParameter();
        if (parameter is null) return null;
        var (status, antwort, fehler) = await Lizenz.AnfrageIntern("/wp-json/lanvedor/v1/plugin-update",
            new { schluessel = parameter.Value.Item1, geraet = parameter.Value.Item2, version = parameter.Value.Item3 });
        if (fehler != null || status != 200 || antwort is null) return null;
        return Uri.TryCreate((string?)antwort["paket"] ?? "", UriKind.Absolute, out var u) && EigeneAdresse(u)
            ? u.ToString()
            : null;
    }

    /// <summary>Die dreiteilige Version aus einer geladenen Setup-Datei, erst aus der
    /// Produkt-, dann aus der Dateiversion. Leer, wenn keine brauchbare da ist.</summary>
    public static string SetupVersion(string pfad)
    {
        try
        {
            var roh = FileVersionInfo.GetVersionInfo(pfad);
            foreach (var v in new[] { roh.ProductVersion, roh.FileVersion })
            {
                var m = Regex.Match(v ?? "", @"^\d+\.\d+\.\d+");
                // "0.0.0" counts as no usable version, so the file version is tried next.
                if (m.Success && m.Value != "0.0.0") return m.Value;
            }
        }
        catch { }
        return "";
    }

    /// <summary>Startet die Update-Datei – nur, wenn sie beglaubigt und unveraendert ist.</summary>
    public (bool ok, string fehler) Starten(string pfad)
    {
        const string eigene = Programm.Version;

        if (!OperatingSystem.IsWindows())
            return (false, "Updates im Programm gibt es auf dem Mac noch nicht. Bitte die neue Version von hersteller.example laden.");

        // The signed notice is checked again here instead of relying on the earlier download, so
        // the hash compared below always comes from a currently valid signature.
        var (ok, fehler, version, sha, _) = Planung();
        if (!ok) return (false, fehler);
        if (!File.Exists(pfad)) return (false, "Die geladene Datei ist nicht mehr da.");

        string gehashtesSha;
        using (var s = File.OpenRead(pfad))
            gehashtesSha = Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
        // The download's hash must match the signed value, and if this instance downloaded this
        // path, it must also match the hash recorded then; otherwise the file was replaced after
        // the check and is deleted.
        if (gehashtesSha != sha || (geprueftPfad == pfad && geprueftSha != gehashtesSha))
        {
            try { File.Delete(pfad); } catch { }
            return (false, "Die geladene Datei hat sich seit der Prüfung verändert und wurde gelöscht.");
        }

        // Ein Setup derselben Hauptversion, das nicht neuer ist, wird nicht installiert.
        var setupZahl = SetupVersion(pfad);
        // Only a setup with the same major number that is not newer is refused; a different major
        // number passes even if lower, and an unreadable version ("") is not refused.
        if (setupZahl != "" && !Neuer(setupZahl, eigene)
            && setupZahl.Split('.')[0] == eigene.Split('.')[0])
        {
            return (false, $"Auf dem Server liegt noch das Setup von Version {setupZahl}. "
                         + $"Es ist nicht neuer als diese Version {eigene}, deshalb wird nichts installiert. "
                         + "Bitte das neue Setup hochladen.");
        }

        try
        {
            Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
            return (true, "");
        }
        catch (Exception e) { return (false, "Das Setup ließ sich nicht starten: " + e.Message); }
    }

    // ------------------------------------------------------------------
    static readonly HttpClient Netz = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>Laedt das Setup von der eigenen Seite und prueft die Pruefsumme.</summary>
    public async Task<(bool ok, string fehler, string pfad)> Holen(Action<long, long>? fortschritt = null)
    {
        // Guards against a second concurrent download within this instance; the finally block
        // resets it on every exit path, including early returns.
        if (laeuft) return (false, "Der Download läuft schon.", "");
        laeuft = true;
        try
        {
            // Frische Angabe holen; schlaegt das fehl, gilt die bisherige.
            try { await lizenz.VersionHolen(); } catch { }
            var (ok, fehler, version, sha, link) = Planung();
            if (!ok) return (false, fehler, "");

            var ordner = UpdateOrdner;
            Directory.CreateDirectory(ordner);
            // Alte Setups entfernen
            foreach (var alt in Directory.GetFiles(ordner, "BRAVITIX-Setup-*.exe"))
            {
                try { File.Delete(alt); } catch { }
            }
            var pfad = Path.Combine(ordner, "BRAVITIX-Setup-" + (version == "" ? "neu" : version) + ".exe");
            // A license-specific package, if the server names one on the own site, replaces the
            // public link; its hash is still checked against the signed sha256 from the notice.
            var url = (await LizenzLink()) ?? link;
            using var antwort = await Netz.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // Eine Umleitung darf nicht von der eigenen Seite wegfuehren.
            if (!EigeneAdresse(antwort.RequestMessage!.RequestUri!))
                return (false, "Die Umleitung führt von hersteller.example weg. Abgebrochen.", "");
            antwort.EnsureSuccessStatusCode();

            // Without a Content-Length the total is reported as 0 during the download and as the
            // byte count at the end.
            var gesamt = antwort.Content.Headers.ContentLength ?? 0;

            await using var netz = await antwort.Content.ReadAsStreamAsync();
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var puffer = new byte[64 * 1024];
            long bisher = 0;
            int bekam;
            var uhr = Stopwatch.StartNew();
            // Starting at -1000 lets the first chunk report progress at once; after that reports
            // are throttled to at most one per 100 ms.
            var zuletzt = -1000L;
            fortschritt?.Invoke(0, gesamt);
            await using (var datei = File.Create(pfad))
            {
                while ((bekam = await netz.ReadAsync(puffer)) > 0)
                {
                    await datei.WriteAsync(puffer.AsMemory(0, bekam));
                    // Hashing while writing avoids a second read of the file; the data hashed is
                    // exactly what was written.
                    hasher.AppendData(puffer, 0, bekam);
                    bisher += bekam;
                    if (uhr.ElapsedMilliseconds - zuletzt >= 100)
                    {
                        zuletzt = uhr.ElapsedMilliseconds;
                        fortschritt?.Invoke(bisher, gesamt);
                    }
                }
            }
            // Final report always fires so the display reaches 100%, even if the last chunk fell
            // inside the 100 ms throttle window.
            fortschritt?.Invoke(bisher, gesamt > 0 ? gesamt : bisher);

            var gehashtesSha = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
            if (gehashtesSha != sha)
            {
                try { File.Delete(pfad); } catch { }
                return (false, "Die geladene Datei stimmt nicht mit der beglaubigten Prüfsumme überein und wurde gelöscht.", "");
            }
            // Remembered so Starten can tell whether this same file changed between download and
            // start.
            geprueftPfad = pfad;
            geprueftSha = gehashtesSha;
            return (true, "", pfad);
        }
        catch (Exception e)
        {
            return (false, "Der Download ist fehlgeschlagen: " + e.Message, "");
        }
        finally { laeuft = false; }
    }
}
