using System.Text.Json.Nodes;
using BraviTix.Kern;
using Xunit;

namespace BraviTix.Tests;

/// <summary>Die Aufrufe des Dienstes ohne Server: so, wie das Fenster sie weiterreicht.</summary>
public class DienstTests
{
    [Fact]
    public async Task ProgrammInfo_nennt_Version_Adressen_und_Neuigkeiten()
    {
        using var u = new Umgebung();
        // Rufe returns the result node of a call. Both news texts, German and English, must open
        // with the current version line.
        var i = (await u.Rufe("programm.info"))!;
        Assert.Equal(Programm.Version, (string?)i["version"]);
        Assert.Equal(Programm.Feedback, (string?)i["feedback"]);
        Assert.StartsWith("Version: " + Programm.Version, (string?)i["wasIstNeu"]);
        Assert.StartsWith("Version: " + Programm.Version, (string?)i["whatsNew"]);
    }

    [Fact]
    public async Task Fehler_kommt_mit_id_und_deutschem_Text_zurueck_Ereignisse_mit_e_vorn()
    {
        using var u = new Umgebung();
        // Sent raw so the reply envelope is visible: the id comes back unchanged, ok is false, and
        // the error text names the unknown method.
        var a = JsonNode.Parse(await u.Dienst.Aufruf("{\"id\":9,\"m\":\"gibt.es.nicht\"}", null))!;
        Assert.Equal(9, (int)a["id"]!);
        Assert.False((bool)a["ok"]!);
        Assert.Contains("gibt.es.nicht", (string?)a["fehler"]);
        // An unknown session id yields the German text for a closed connection rather than a
        // general error.
        Assert.Equal("Diese Verbindung ist nicht mehr offen.", await u.Fehler("sitzung.liste", new { sitzung = "weg" }));
        string? roh = null;
        u.Dienst.Ereignis += e => roh = e;
        // Melden writes the event name as the first property, so a receiver can tell events from
        // replies by the leading "e".
        u.Dienst.Melden("beenden", null);
        Assert.StartsWith("{\"e\":\"beenden\"", roh);
    }

    [Fact]
    public async Task Einstellungen_setzen_und_alle_lesen()
    {
        using var u = new Umgebung();
        await u.Rufe("einstellungen.setzen", new { name = "sprache", wert = "en" });
        Assert.Equal("en", (string?)(await u.Rufe("einstellungen.alle"))!["sprache"]);
        Assert.Equal("en", u.Dienst.Einstellungen.Text("sprache", "de"));
        // Fehlt die Datei beim Start, gilt die Sicherung, und das nächste Speichern behält ihre Werte.
        await u.Rufe("einstellungen.setzen", new { name = "zoom", wert = 1 });
        File.Delete(Path.Combine(u.Daten, "einstellungen.json"));
        // A second Dienst on the same data folder reads the settings anew. "sprache" must survive
        // the save of "zoom" after einstellungen.json is gone.
        var neu = new Dienst(u.Daten, u.Host).Einstellungen;
        neu.Setzen("zoom", 2);
        Assert.Equal("en", neu.Text("sprache", "de"));
    }

    [Fact]
    public async Task Favorit_speichern_verschluesselt_Passwort_leeres_behaelt_Loeschen_entfernt()
    {
        using var u = new Umgebung();
        // The password is stored encrypted. The list only reports hatPasswort and never returns
        // the password itself.
        var id = (string?)await u.Rufe("favoriten.speichern", new { art = "verbindung", name = "A", host = "a.example", passwort = "Geheim-42" });
        bool HatPasswort(JsonNode? l) => (bool)l![0]!["hatPasswort"]!;
        var liste = await u.Rufe("favoriten.liste");
        Assert.True(HatPasswort(liste));
        Assert.Null(liste![0]!["passwort"]);
        Assert.DoesNotContain("Geheim-42", File.ReadAllText(Path.Combine(u.Daten, "favoriten.json")));
        // An empty password on an existing id keeps the stored one. Only passwortLoeschen removes
        // it.
        await u.Rufe("favoriten.speichern", new { id, passwort = "" });
        Assert.True(HatPasswort(await u.Rufe("favoriten.liste")));
        await u.Rufe("favoriten.speichern", new { id, passwortLoeschen = true });
        Assert.False(HatPasswort(await u.Rufe("favoriten.liste")));
    }

    [Fact]
    public async Task Favoriten_setzen_duplizieren_loeschen()
    {
        using var u = new Umgebung();
        var ordner = (string?)await u.Rufe("favoriten.speichern", new { art = "ordner", name = "O" });
        var a = (string?)await u.Rufe("favoriten.speichern", new { art = "verbindung", name = "A", ordner });
        await u.Rufe("favoriten.setzen", new { id = ordner, feld = "offen", wert = false });
        // The copy gets a new id and lands right after the original, with " (Kopie)" added to its
        // name.
        var kopie = (string?)await u.Rufe("favoriten.duplizieren", new { id = a });
        var o = (await u.Rufe("favoriten.liste"))![0]!;
        Assert.False((bool)o["offen"]!);
        Assert.Equal(new[] { "A", "A (Kopie)" }, o["kinder"]!.AsArray().Select(k => (string?)k!["name"]));
        Assert.NotEqual(a, kopie);
        // Deleting the folder also removes the entries inside it, so the top level is empty
        // afterwards.
        await u.Rufe("favoriten.loeschen", new { id = ordner });
        Assert.Empty((await u.Rufe("favoriten.liste"))!.AsArray());
    }

    [Fact]
    public async Task Favoriten_verschieben_an_Stelle_in_Ordner_nie_in_sich_selbst()
    {
        using var u = new Umgebung();
        async Task<string?> Neu(string name, string art = "verbindung", string ordner = "") =>
            (string?)await u.Rufe("favoriten.speichern", new { art, name, ordner });
        var o = await Neu("O", "ordner");
        var unter = await Neu("U", "ordner", o!);
        var a = await Neu("A");
        await Neu("B");
        // The top level is O, A, B, since U sits inside O. Once A is taken out, index 3 is past
        // the end, so A ends last: "O,B,A".
        await u.Rufe("favoriten.verschieben", new { id = a, ziel = "", index = 3 });
        async Task<string> Namen() => string.Join(",", (await u.Rufe("favoriten.liste"))!.AsArray().Select(k => (string?)k!["name"]));
        Assert.Equal("O,B,A", await Namen());
        await u.Rufe("favoriten.verschieben", new { id = a, ziel = unter, index = 0 });
        // O may not move into U, its own child. The call changes nothing and O stays at the top.
        await u.Rufe("favoriten.verschieben", new { id = o, ziel = unter, index = 0 });
        Assert.Equal("O,B", await Namen());
        // Verbindungen flattens the tree and gives each connection its folder path, here "/O/U".
        Assert.Equal("/O/U", (await u.Verbindungen()).Single(x => (string?)x.k["name"] == "A").ordner);
    }

    [Fact]
    public async Task Symbole_Kategorien_Bilder_aus_Zusatz_und_Dialog_entfernen()
    {
        using var u = new Umgebung();
        var bild = u.Datei("bilder/logo.png", "png");
        await u.Rufe("symbole.kategorieNeu", new { name = "Eigene" });
        // The third argument carries extra data beside the parameters. Paths given there skip the
        // file dialog.
        Assert.Equal(1, (int)(await u.Rufe("symbole.hinzufuegen", new { kategorie = "Eigene" }, new JsonObject { ["pfade"] = new JsonArray(bild) }))!);
        // Without paths the window's file dialog answers, asked with filter "bilder". The text
        // file is not an image, so only one of the two is taken.
        u.Host.Dateien.Enqueue(new[] { bild, u.Datei("bilder/text.txt") });
        Assert.Equal(1, (int)(await u.Rufe("symbole.hinzufuegen", new { kategorie = "Eigene" }))!);
        Assert.Equal("bilder", u.Host.Filter.Single());
        await u.Rufe("symbole.kategorieUmbenennen", new { alt = "Eigene", neu = "Meine" });
        // The second logo.png was stored as "logo 2.png". Removing the first leaves that one.
        await u.Rufe("symbole.entfernen", new { datei = "Meine/logo.png" });
        var meine = (await u.Rufe("symbole.liste"))!.AsArray().Single(k => (string?)k!["name"] == "Meine")!;
        Assert.Equal("Meine/logo 2.png", (string?)meine["symbole"]![0]!["datei"]);
        await u.Rufe("symbole.kategorieLoeschen", new { name = "Meine" });
        Assert.DoesNotContain((await u.Rufe("symbole.liste"))!.AsArray(), k => (string?)k!["name"] == "Meine");
    }

    [Fact]
    public async Task Symbole_Ordner_uebernehmen_und_Vorlage_zurueckholen()
    {
        using var u = new Umgebung();
        u.Datei("Sammlung/a.png");
        u.Datei("Sammlung/Tiere/tief/b.svg");
        u.Host.Ordner.Enqueue(Path.Combine(u.Daten, "Sammlung"));
        // Both files are taken over, and a subfolder becomes its own category, "Tiere" here.
        Assert.Equal(2, (int)(await u.Rufe("symbole.ordner"))!);
        var namen = (await u.Rufe("symbole.liste"))!.AsArray().Select(k => (string?)k!["name"]).ToList();
        Assert.Contains("Sammlung", namen);
        Assert.Contains("Tiere", namen);
        // Die mitgelieferte Vorlage liegt schon beim Start da; was fehlt, kommt zurück.
        var vorlage = Path.Combine(u.Daten, "Symbole", "Rechner", "Server.png");
        File.Delete(vorlage);
        Assert.Equal(1, (int)(await u.Rufe("symbole.vorlage"))!);
        Assert.True(File.Exists(vorlage));
    }

    [Fact]
    public async Task Lizenz_Testzeit_abgelehnter_Token_entfernen_pruefen()
    {
        using var u = new Umgebung();
        var z = (await u.Rufe("lizenz.zustand"))!;
        Assert.Equal("test", (string?)z["art"]);
        // A fresh data folder starts a trial with the full Lizenz.Testtage left.
        Assert.Equal(Lizenz.Testtage, (int)z["testRest"]!);
        // A rejected token leaves the trial state untouched. pruefen and entfernen report the same
        // state.
        var a = (await u.Rufe("lizenz.aktivieren", new { token = "LANVEDOR-TEST-1" }))!;
        Assert.False((bool)a["ok"]!);
        Assert.Equal("Abgelehnt.", (string?)a["fehler"]);
        Assert.Equal("test", (string?)a["zustand"]!["art"]);
        Assert.Equal("test", (string?)(await u.Rufe("lizenz.pruefen"))!["art"]);
        Assert.Equal("test", (string?)(await u.Rufe("lizenz.entfernen"))!["art"]);
    }

    [Fact]
    public async Task Verbinden_nach_der_Testzeit_abgelehnt()
    {
        using var u = new Umgebung();
        // The trial start is set 20 days back in both Lizenz.RegistryErsatz and lizenz.json. The
        // test relies on Lizenz.Testtage being less than 20.
        var alt = DateTimeOffset.UtcNow.AddDays(-20).ToString("o");
        File.WriteAllText(Lizenz.RegistryErsatz!, alt);
        File.WriteAllText(Path.Combine(u.Daten, "lizenz.json"), new JsonObject { ["testBeginn"] = alt }.ToJsonString());
        var id = await u.Rufe("favoriten.speichern", new { art = "verbindung", name = "A", host = "a.example" });
        Assert.StartsWith("Die Testzeit ist abgelaufen.", await u.Fehler("sitzung.verbinden", new { id = (string?)id }));
    }

    [Fact]
    public async Task Update_ohne_beglaubigte_Angabe_wird_nichts_geladen_noch_gestartet()
    {
        using var u = new Umgebung();
        // With no signed statement about a new version, checking, fetching and starting all
        // refuse, and no "beenden" event is sent.
        var p = (await u.Rufe("update.pruefen"))!;
        Assert.False((bool)p["neu"]!);
        Assert.Contains("beglaubigte Angabe", (string?)p["fehler"]);
        var h = (await u.Rufe("update.holen"))!;
        Assert.False((bool)h["ok"]!);
        Assert.Contains("beglaubigte Angabe", (string?)h["fehler"]);
        Assert.False((bool)(await u.Rufe("update.starten", new { pfad = u.Datei("setup.exe") }))!["ok"]!);
        Assert.DoesNotContain(u.Ereignisse, e => (string?)e["e"] == "beenden");
    }

    [Fact]
    public async Task Lokal_Liste_mit_pfad_Ordner_Umbenennen_Papierkorb()
    {
        using var u = new Umgebung();
        var ordner = Path.GetDirectoryName(u.Datei("pc/a.txt", "x"))!;
        await u.Rufe("lokal.ordnerNeu", new { ordner, name = "neu" });
        await u.Rufe("lokal.umbenennen", new { alt = Path.Combine(ordner, "a.txt"), neu = "b.txt" });
        var l = (await u.Rufe("lokal.liste", new { pfad = ordner, versteckte = false }))!;
        // Folders are listed before files, and "eltern" is the folder above.
        Assert.Equal(new[] { Path.Combine(ordner, "neu"), Path.Combine(ordner, "b.txt") }, l["eintraege"]!.AsArray().Select(e => (string?)e!["pfad"]));
        Assert.Equal(Path.GetDirectoryName(ordner), (string?)l["eltern"]);
        // An empty pfad lists the top level, whose first entry is the path from lokal.start.
        var oben = (await u.Rufe("lokal.liste", new { pfad = "", versteckte = false }))!;
        Assert.Equal((string?)await u.Rufe("lokal.start"), (string?)oben["eintraege"]![0]!["pfad"]);
        // Deleting goes through the window, which records the path in Host.Geloescht.
        await u.Rufe("lokal.loeschen", new { pfade = new[] { Path.Combine(ordner, "b.txt") } });
        Assert.Equal(Path.Combine(ordner, "b.txt"), u.Host.Geloescht.Single());
    }

    [Fact]
    public async Task Oeffnen_und_Dateiwahl_gehen_ans_Fenster()
    {
        using var u = new Umgebung();
        await u.Rufe("oeffnen", new { ziel = Programm.Shop });
        Assert.Equal(Programm.Shop, u.Host.Geoeffnet.Single());
        u.Host.Dateien.Enqueue(new[] { "/schluessel/id_ed25519" });
        // The filter name is passed on to the window's dialog unchanged.
        var w = await u.Rufe("waehlen.dateien", new { titel = "Schlüssel", filter = "schluessel", mehrere = false });
        Assert.Equal("/schluessel/id_ed25519", (string?)w![0]);
        Assert.Equal("schluessel", u.Host.Filter.Single());
    }
}
