using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using BraviTix.Kern.Protokolle;

namespace BraviTix.Kern;

/// <summary>
/// Der Dienst hinter der Oberfläche: Das Fenster reicht jede Nachricht der Seite an <see cref="Aufruf"/>
/// weiter und schickt die Antwort zurück; Ereignisse gehen über <see cref="Ereignis"/> an die Seite.
/// Die Nachrichten beschreibt PROTOKOLL.md.
/// </summary>
public sealed class Dienst
{
    public Einstellungen Einstellungen { get; }
    public Lizenz Lizenz { get; }
    public Symbole Symbole { get; }
    private readonly Favoriten favoriten;
    private readonly Aktualisierung aktualisierung;
    private readonly IHost host;
    /// <summary>
    /// Open sessions under their ten-character id.
    /// </summary>
    private readonly ConcurrentDictionary<string, Sitzung> sitzungen = new();
    /// <summary>Offene Host-Fragen an die Oberfläche, bis "hostAntwort" kommt.</summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> fragen = new();
    /// <summary>Geöffnete Server-Dateien im Temp-Ordner und die Sitzung, zu der sie gehören.</summary>
    private readonly ConcurrentDictionary<FileSystemWatcher, string> beobachter = new();

    /// <summary>Jedes Ereignis als JSON, das "e" vorn: {"e":"...","p":...}.</summary>
    public event Action<string>? Ereignis;

    /// <summary>
    /// Umlauts and characters such as &lt; and &amp; are written unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// The data folder has to exist before the stores that keep their files in it. Lizenz is built
    /// before Aktualisierung, which takes it.
    /// </summary>
    public Dienst(string daten, IHost host)
    {
        this.host = host;
        Directory.CreateDirectory(daten);
        Einstellungen = new Einstellungen(daten);
        Lizenz = new Lizenz(daten);
        Symbole = new Symbole(daten);
        favoriten = new Favoriten(daten);
        aktualisierung = new Aktualisierung(Lizenz);
    }

    /// <summary>
    /// Because of ?. the JSON is only built when someone listens to Ereignis.
    /// </summary>
    public void Melden(string e, object? p) => Ereignis?.Invoke(JsonSerializer.Serialize(new { e, p }, Json));

    /// <summary>
    /// Pending host questions are answered with false, so connects waiting on them end instead of
    /// hanging.
    /// </summary>
    public void AllesTrennen()
    {
        // Keys returns a snapshot, so Trennen may remove entries during the loop.
        foreach (var id in sitzungen.Keys) Trennen(id);
        foreach (var f in fragen.Values) f.TrySetResult(false);
    }

    private void Trennen(string id)
    {
        if (sitzungen.TryRemove(id, out var s)) s.Dispose();
        // Watchers are dropped even for an id that no longer has a session.
        foreach (var (w, sitzung) in beobachter)
            if (sitzung == id && beobachter.TryRemove(w, out _)) w.Dispose();
    }

    /// <summary>Führt eine Nachricht der Seite aus. Jede Ausnahme wird zu "fehler" mit ihrem Text.</summary>
    public async Task<string> Aufruf(string roh, JsonObject? zusatz)
    {
        // Declared outside the try, so the answer to unparsable input still carries an id, which
        // is then 0.
        long id = 0;
        try
        {
            // Input that is not a JSON object, or the literal null, throws here and is answered as
            // "fehler".
            var o = JsonNode.Parse(roh)!.AsObject();
            id = (long?)o["id"] ?? 0;
            // A missing m ends in "Unbekannter Aufruf". A missing or non-object p becomes an empty
            // object, so the handlers fall back to their defaults.
            var wert = await Ausfuehren((string?)o["m"] ?? "", o["p"] as JsonObject ?? new JsonObject(), zusatz);
            return JsonSerializer.Serialize(new { id, ok = true, wert }, Json);
        }
        catch (Exception ex)
        {
            // Only the message text goes back to the page.
            return JsonSerializer.Serialize(new { id, ok = false, fehler = ex.Message }, Json);
        }
    }

    /// <summary>
    /// Numbers and booleans come through as their JSON text, so Zahl and Ja accept both 12 and
    /// "12", and both true and "true".
    /// </summary>
    private static string Text(JsonObject p, string n) => p[n]?.ToString() ?? "";
    private static int Zahl(JsonObject p, string n, int vorgabe) => int.TryParse(Text(p, n), out var z) ? z : vorgabe;
    /// <summary>
    /// Anything but true, including a missing field, counts as no.
    /// </summary>
    private static bool Ja(JsonObject p, string n) => Text(p, n) == "true";
    /// <summary>Eine Liste von Pfaden; null, wenn sie fehlt oder leer ist.</summary>
    private static string[]? Pfade(JsonNode? n) =>
        n is JsonArray a && a.Count > 0 ? a.Select(x => x?.ToString() ?? "").ToArray() : null;

    /// <summary>
    /// Only the exact value "en" switches to English. Every call goes through the settings file
    /// check.
    /// </summary>
    private string T(string de, string en) => Einstellungen.Text("sprache", "de") == "en" ? en : de;

    /// <summary>
    /// An empty or unknown session id throws, and the page sees it as "fehler".
    /// </summary>
    private Sitzung S(JsonObject p) => sitzungen.TryGetValue(Text(p, "sitzung"), out var s)
        ? s : throw new Exception("Diese Verbindung ist nicht mehr offen.");

    private async Task<object?> Ausfuehren(string m, JsonObject p, JsonObject? zusatz)
    {
        switch (m)
        {
            case "programm.info":
                return new
                {
                    version = Programm.Version, name = Programm.Name, shop = Programm.Shop, feedback = Programm.Feedback,
                    wasIstNeu = Texte.WasIstNeu, whatsNew = Texte.WhatsNew,
                };
            case "oeffnen": host.Oeffnen(Text(p, "ziel")); return null;
            case "einstellungen.alle": return Einstellungen.Alle();
            case "einstellungen.setzen": Einstellungen.Setzen(Text(p, "name"), p["wert"]); return null;

            case "favoriten.liste": return favoriten.Oeffentlich();
            case "favoriten.speichern": return favoriten.Speichern(p);
            case "favoriten.setzen": favoriten.Setzen(Text(p, "id"), Text(p, "feld"), p["wert"]); return null;
            case "favoriten.loeschen": favoriten.Loeschen(Text(p, "id")); return null;
            case "favoriten.duplizieren": return favoriten.Duplizieren(Text(p, "id"));
            case "favoriten.verschieben": favoriten.Verschieben(Text(p, "id"), Text(p, "ziel"), Zahl(p, "index", -1)); return null;
            case "favoriten.export": return Export(Text(p, "format"));
            // Any filter other than "json" is passed on as "import".
            case "favoriten.import": return Import(Text(p, "filter") == "json" ? "json" : "import", Ja(p, "passwoerter"));
            case "waehlen.dateien": return host.DateienWaehlen(Text(p, "titel"), Text(p, "filter"), Ja(p, "mehrere"));

            case "symbole.liste": return Symbole.Liste();
            case "symbole.kategorieNeu": Symbole.KategorieNeu(Text(p, "name")); return null;
            case "symbole.kategorieUmbenennen": Symbole.KategorieUmbenennen(Text(p, "alt"), Text(p, "neu")); return null;
            case "symbole.kategorieLoeschen": Symbole.KategorieLoeschen(Text(p, "name")); return null;
            case "symbole.hinzufuegen":
                // Paths dropped on the window come first. The picker opens only without them, and
                // choosing nothing returns 0.
                var bilder = Pfade(zusatz?["pfade"]) ?? host.DateienWaehlen(T("Bilder hinzufügen", "Add pictures"), "bilder", true);
                return bilder == null || bilder.Length == 0 ? 0 : Symbole.Hinzufuegen(Text(p, "kategorie"), bilder);
            case "symbole.ordner":
                var ordner = host.OrdnerWaehlen(T("Ordner als Kategorie übernehmen", "Take over a folder as category"), "");
                return string.IsNullOrEmpty(ordner) ? 0 : Symbole.OrdnerUebernehmen(ordner);
            case "symbole.entfernen": Symbole.Entfernen(Text(p, "datei")); return null;
            case "symbole.vorlage": return Symbole.Vorlage();

            case "lizenz.zustand": return Lizenz.Zustand();
            case "lizenz.pruefen": return await Lizenz.Nachpruefen();
            case "lizenz.aktivieren":
                var (lok, lfehler) = await Lizenz.Aktivieren(Text(p, "token"));
                return new { ok = lok, fehler = lfehler, zustand = Lizenz.Zustand() };
            case "lizenz.entfernen": Lizenz.TokenEntfernen(); return Lizenz.Zustand();

            case "update.pruefen":
                await Lizenz.VersionHolen();
                var (pok, pfehler, version, _, _) = aktualisierung.Planung();
                // neu is false whenever Planung fails, whatever version it returns.
                return new { neu = pok && Aktualisierung.Neuer(version, Programm.Version), version, fehler = pfehler };
            case "update.holen":
                var (hok, hfehler, hpfad) = await aktualisierung.Holen((bisher, gesamt) => Melden("update", new { bisher, gesamt }));
                return new { ok = hok, fehler = hfehler, pfad = hpfad };
            case "update.starten":
                var (sok, sfehler) = aktualisierung.Starten(Text(p, "pfad"));
                // "beenden" is only sent after a successful start.
                if (sok) Melden("beenden", null);
                return new { ok = sok, fehler = sfehler };

            case "lokal.start": return Lokal.Start();
            case "lokal.liste": return Lokal.Liste(Text(p, "pfad"), Ja(p, "versteckte"));
            case "lokal.ordnerNeu": Lokal.OrdnerNeu(Text(p, "ordner"), Text(p, "name")); return null;
            case "lokal.umbenennen": Lokal.Umbenennen(Text(p, "alt"), Text(p, "neu")); return null;
            case "lokal.loeschen":
                foreach (var pfad in Pfade(p["pfade"]) ?? Array.Empty<string>()) host.Papierkorb(pfad);
                return null;

            case "sitzung.verbinden": return await Verbinden(p);
            case "hostAntwort":
                // TryRemove lets each question be answered once. Unknown or repeated answers are
                // ignored.
                if (fragen.TryRemove(Text(p, "frage"), out var frage)) frage.TrySetResult(Ja(p, "ja"));
                return null;
            case "sitzung.trennen": Trennen(Text(p, "sitzung")); return null;
            case "sitzung.eingabe": S(p).Eingabe(Text(p, "text")); return null;
            case "sitzung.groesse": S(p).Groesse(Zahl(p, "spalten", 80), Zahl(p, "zeilen", 24)); return null;
            case "sitzung.liste": return S(p).Liste(Text(p, "pfad"), Ja(p, "versteckte"));
            case "sitzung.ordnerNeu": S(p).OrdnerNeu(Text(p, "pfad")); return null;
            case "sitzung.umbenennen": S(p).Umbenennen(Text(p, "alt"), Text(p, "neu")); return null;
            // Without a usable modus the value 644 is passed.
            case "sitzung.rechte": S(p).RechteSetzen(Text(p, "pfad"), (short)Zahl(p, "modus", 644)); return null;
            case "sitzung.loeschen":
                var loeschen = S(p);
                // The session is looked up before the loop, so an unknown one fails before
                // anything is deleted.
                foreach (var pfad in Pfade(p["pfade"]) ?? Array.Empty<string>()) loeschen.Loeschen(pfad);
                return null;
            case "sitzung.hochladen":
                var hoch = S(p);
                // Sources are taken in this order: paths in the message, dropped paths, then the
                // picker.
                var quellen = Pfade(p["pfade"]) ?? Pfade(zusatz?["pfade"]) ?? host.DateienWaehlen(T("Hochladen", "Upload"), "", true);
                return quellen == null || quellen.Length == 0 ? null : hoch.Hochladen(Text(p, "ziel"), quellen, Ja(p, "ueberschreiben"));
            case "sitzung.herunterladen":
                var runter = S(p);
                var ziel = Text(p, "ziel");
                // An empty target opens the folder picker at Lokal.Start(). Cancelling returns
                // null and downloads nothing.
                if (ziel == "") ziel = host.OrdnerWaehlen(T("Herunterladen nach", "Download to"), Lokal.Start()) ?? "";
                return ziel == "" ? null : runter.Herunterladen(Pfade(p["quellen"]) ?? Array.Empty<string>(), ziel, Ja(p, "ueberschreiben"));
            case "sitzung.abbrechen": S(p).Abbrechen(Text(p, "tid")); return null;
            case "sitzung.oeffnen": return Oeffnen(S(p), Text(p, "pfad"));
        }
        throw new Exception("Unbekannter Aufruf: " + m);
    }

    // ――― Favoriten für andere Programme ―――

    private object? Export(string format)
    {
        var baum = favoriten.Oeffentlich();
        // Cyberduck bookmarks go into a folder, every other format into a single file.
        if (format == "cyberduck")
        {
            var ordner = host.OrdnerWaehlen(T("Ordner für die Cyberduck-Lesezeichen", "Folder for the Cyberduck bookmarks"), "");
            if (string.IsNullOrEmpty(ordner)) return null;
            Serverlisten.CyberduckSchreiben(baum, ordner);
            return ordner;
        }
        // json, lanvedor and any unknown format get the JSON default name.
        var name = format switch
        {
            "putty" => "BRAVITIX-PuTTY.reg", "moba" => "BRAVITIX.mxtsessions", "winscp" => "WinSCP.ini",
            "filezilla" => "sitemanager.xml", "openssh" => "config", _ => "BRAVITIX-Favoriten.json",
        };
        var pfad = host.SpeichernWaehlen(T("Favoriten speichern", "Save favourites"), name, format);
        if (string.IsNullOrEmpty(pfad)) return null;
        // Both "json" and "lanvedor" write the program's own format from favoriten.Export, which
        // holds no secrets.
        if (format is "json" or "lanvedor") File.WriteAllText(pfad, favoriten.Export());
        else Serverlisten.Schreiben(format, baum, pfad);
        return pfad;
    }

    private object? Import(string filter, bool passwoerter)
    {
        var dateien = host.DateienWaehlen(T("Server holen", "Import servers"), filter, true);
        if (dateien == null || dateien.Length == 0) return null;
        int neu = 0, doppelt = 0;
        var eintraege = new List<ImportEintrag>();
        var herkunft = "";
        foreach (var datei in dateien)
        {
            var text = File.ReadAllText(datei);
            // Die eigene Favoriten-Datei kommt als ganzer Baum in einen neuen Ordner.
            if (text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith('{'))
            {
                // Own files add only to neu, so doppelt counts foreign entries alone.
                neu += favoriten.Import(text, "Import " + Path.GetFileNameWithoutExtension(datei));
                continue;
            }
            var (programm, liste) = Serverlisten.Lesen(text);
            // Entries of all foreign files go into one folder named after the program of the first
            // file that named one. If no file names a program, they are not imported.
            if (herkunft == "") herkunft = programm;
            eintraege.AddRange(liste);
        }
        if (herkunft != "")
        {
            var (n, d) = favoriten.ImportEintraege("Import " + herkunft, eintraege, passwoerter);
            neu += n; doppelt += d;
        }
        return new { neu, doppelt };
    }

    // ――― Verbindungen ―――

    private Task<bool> HostFragen(string rechner, string fingerabdruck, string art)
    {
        var frage = Guid.NewGuid().ToString("N")[..10];
        // Continuations run asynchronously, so TrySetResult in "hostAntwort" does not resume the
        // waiting connection on the thread that answers the page.
        var antwort = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The question is registered before the event goes out, so an answer that comes back at
        // once still finds it.
        fragen[frage] = antwort;
        Melden("hostFragen", new { frage, host = rechner, fingerabdruck, art });
        return antwort.Task;
    }

    private async Task<object> Verbinden(JsonObject p)
    {
        // The license check comes first, before any stored data is read.
        if (!Lizenz.Darf()) throw new Exception((string?)Lizenz.Zustand()["text"]);
        var id = Text(p, "id");
        var f = favoriten.Verbindung(id) ?? throw new Exception("Diese Verbindung gibt es nicht mehr.");
        string F(string n) => f[n]?.ToString() ?? "";
        // Was der Aufruf mitbringt, gilt vor dem Gespeicherten.
        var passwort = Text(p, "passwort") is { Length: > 0 } pw ? pw : Tresor.Entschluesseln(F("passwort"));
        var passphrase = Text(p, "passphrase") is { Length: > 0 } pp ? pp : Tresor.Entschluesseln(F("passphrase"));
        // A missing or invalid port stays 0.
        int.TryParse(F("port"), out var port);
        // With password login the key is passed empty, and an empty protocol becomes sftp.
        var zugang = new Zugang(F("host"), port, F("benutzer"), passwort,
            F("anmeldung") == "passwort" ? "" : F("schluessel"), passphrase, F("fingerabdruck"),
            F("protokoll") == "" ? "sftp" : F("protokoll"));

        var sid = Guid.NewGuid().ToString("N")[..10];
        // Was der Benutzer vertraut, gilt gleich: ein zweiter Versuch mit dem Passwort fragt nicht noch einmal.
        var s = new Sitzung(sid, zugang, Melden, async (rechner, fp, art) =>
        {
            var ja = await HostFragen(rechner, fp, art);
            if (ja) favoriten.Setzen(id, "fingerabdruck", fp);
            return ja;
        });
        try
        {
            // Run on the thread pool, so the caller's thread is not held while the session
            // connects.
            await Task.Run(() => s.Verbinden(Zahl(p, "spalten", 80), Zahl(p, "zeilen", 24)));
            // A fingerprint the session reports as new is stored only once the connect has
            // succeeded.
            if (s.NeuerFingerabdruck != null) favoriten.Setzen(id, "fingerabdruck", s.NeuerFingerabdruck);
            // The page can reach a session only after Verbinden and the fingerprint update have
            // succeeded.
            sitzungen[sid] = s;
            return new
            {
                sitzung = sid, terminal = s.HatTerminal, sftpFehler = s.SftpFehler,
                ordner = s.Fern == null ? null : s.Startordner(F("startordner")),
            };
        }
        catch
        {
            // Cleans up so that a failed connect leaves no open session behind.
            sitzungen.TryRemove(sid, out _);
            s.Dispose();
            throw;
        }
    }

    /// <summary>Lädt eine Server-Datei in einen eigenen Temp-Ordner, öffnet sie und meldet jedes spätere Speichern.</summary>
    private string Oeffnen(Sitzung s, string pfad)
    {
        // A fresh folder per open keeps equal file names from different server paths apart, and
        // lets the watcher's filter match only this file.
        var ordner = Path.Combine(Path.GetTempPath(), "bravitix-offen", Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(ordner);
        // The callback receives the local path of the downloaded file.
        return s.Herunterladen(new[] { pfad }, ordner, true, lokal =>
        {
            var w = new FileSystemWatcher(ordner, Path.GetFileName(lokal))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
            };
            // Manche Programme speichern über eine Zwischendatei und benennen sie um.
            void Geaendert() => Melden("geaendert", new { sitzung = s.Id, lokal, ziel = pfad });
            w.Changed += (_, _) => Geaendert();
            w.Created += (_, _) => Geaendert();
            w.Renamed += (_, _) => Geaendert();
            w.EnableRaisingEvents = true;
            // Registered under the session id, so Trennen disposes it together with the session.
            beobachter[w] = s.Id;
            // The watcher is already active when the file is opened, so even a save right after
            // opening is reported.
            host.Oeffnen(lokal);
        });
    }
}
