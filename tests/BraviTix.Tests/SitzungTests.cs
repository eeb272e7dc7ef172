using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace BraviTix.Tests;

/// <summary>
/// Verbindungen gegen die Testserver, die tests/pruefen.sh auf diesem Rechner startet (OpenSSH, vsftpd);
/// wo sie laufen, sagen die Umgebungsvariablen BRAVITIX_TEST_*.
/// </summary>
sealed class ServerUmgebung : Umgebung
{
    /// <summary>
    /// When a test server variable is missing, this fails with a hint to tests/pruefen.sh rather
    /// than with a bare null.
    /// </summary>
    public static string E(string n) => Environment.GetEnvironmentVariable("BRAVITIX_TEST_" + n)
        ?? throw new InvalidOperationException($"BRAVITIX_TEST_{n} fehlt: die Testserver startet tests/pruefen.sh.");

    /// <summary>
    /// This is read when a question arrives, not in the constructor, so an object initializer such
    /// as { Vertrauen = false } still takes effect.
    /// </summary>
    public bool Vertrauen = true;
    /// <summary>
    /// Incremented from the event handler, hence Interlocked.
    /// </summary>
    public int Fragen;

    /// <summary>
    /// Answers every host key or certificate question and counts it. The count shows whether a
    /// stored fingerprint spared a second question.
    /// </summary>
    public ServerUmgebung() => Dienst.Ereignis += e =>
    {
        var o = JsonNode.Parse(e)!;
        if ((string?)o["e"] != "hostFragen") return;
        Interlocked.Increment(ref Fragen);
        // The handler is synchronous, so the answer goes out on its own task and the event
        // callback never waits on a call.
        _ = Task.Run(() => Rufe("hostAntwort", new { frage = (string?)o["p"]!["frage"], ja = Vertrauen }));
    };

    public async Task<string> Favorit(string protokoll = "sftp", string? passwort = null, object? mehr = null)
    {
        // ftp and explicit ftps share the plain FTP port; only implicit ftps has its own.
        var port = E(protokoll switch { "sftp" => "SSH", "ftpsi" => "FTPS_IMPLIZIT", _ => "FTP" });
        // Only null falls back to BRAVITIX_TEST_PASSWORT. An empty string stays and means no
        // password.
        var p = new JsonObject
        {
            ["art"] = "verbindung", ["name"] = protokoll, ["protokoll"] = protokoll, ["host"] = E("HOST"), ["port"] = int.Parse(port),
            ["benutzer"] = E("BENUTZER"), ["passwort"] = passwort ?? E("PASSWORT"),
        };
        // Fields in mehr override the defaults. Each value is cloned because a JsonNode can belong
        // to only one parent.
        foreach (var (k, v) in JsonSerializer.SerializeToNode(mehr ?? new { })!.AsObject()) p[k] = v?.DeepClone();
        return (string)(await Rufe("favoriten.speichern", p))!;
    }

    /// <summary>
    /// mehr replaces the whole parameter object, so it must carry the id itself.
    /// </summary>
    public async Task<string> Verbinden(string id, object? mehr = null) =>
        (string)(await Rufe("sitzung.verbinden", mehr ?? new { id, spalten = 100, zeilen = 30 }))!["sitzung"]!;

    /// <summary>
    /// Waits for any final state; callers check which one came.
    /// </summary>
    public async Task<JsonNode> Fertig(string tid) =>
        await Warten("transfer", p => (string?)p["tid"] == tid && (string?)p["status"] is "fertig" or "fehler" or "abgebrochen");

    /// <summary>Lädt eine große Datei nach ziel hoch und bricht ab, sobald sie läuft; gibt ihren Namen und den Endstand.</summary>
    public async Task<(string name, string? status)> HochladenAbbrechen(string sitzung, string ziel)
    {
        // A random name keeps runs apart in the shared home folder.
        var name = "g-" + Guid.NewGuid().ToString("N")[..8] + ".bin";
        var gross = Datei(name);
        // Setting the length makes 400 MB without writing them, large enough that the transfer is
        // still running when the abort is sent.
        using (var f = File.OpenWrite(gross)) f.SetLength(400_000_000);
        var tid = (string)(await Rufe("sitzung.hochladen", new { sitzung, ziel, pfade = new[] { gross }, ueberschreiben = true }))!;
        // The abort waits for "laeuft", so it cuts into a running upload.
        await Warten("transfer", p => (string?)p["tid"] == tid && (string?)p["status"] == "laeuft");
        await Rufe("sitzung.abbrechen", new { sitzung, tid });
        return (name, (string?)(await Fertig(tid))["status"]);
    }

    public async Task<List<string>> Namen(string sitzung, string pfad) =>
        (await Rufe("sitzung.liste", new { sitzung, pfad, versteckte = true }))!["eintraege"]!.AsArray().Select(e => (string)e!["name"]!).ToList();
}

public class SitzungTests
{
    /// <summary>
    /// This is the test user's home folder on the test servers, and connections open there.
    /// </summary>
    const string Heim = "/home/bravitest";

    [Fact]
    public async Task Sftp_fragt_einmal_nach_dem_Hostschluessel_und_merkt_ihn()
    {
        using var u = new ServerUmgebung();
        var id = await u.Favorit();
        // sftp also opens a terminal. A missing sftpFehler means the file side came up too.
        var v = (await u.Rufe("sitzung.verbinden", new { id, spalten = 100, zeilen = 30 }))!;
        Assert.Equal((true, Heim), ((bool)v["terminal"]!, (string?)v["ordner"]));
        Assert.Null(v["sftpFehler"]);
        var frage = await u.Warten("hostFragen");
        Assert.Equal((ServerUmgebung.E("HOST"), "ssh-ed25519"), ((string?)frage["host"], (string?)frage["art"]));
        // The fingerprint shown in the question is stored in the favourite, so the second
        // connection asks nothing.
        Assert.Equal((string?)frage["fingerabdruck"], (string?)(await u.Verbindungen()).Single().k["fingerabdruck"]);
        await u.Verbinden(id);
        Assert.Equal(1, u.Fragen);
    }

    [Theory]
    [InlineData("ftp", 0)]
    [InlineData("ftps", 1)]
    [InlineData("ftpsi", 1)]
    public async Task Ftp_und_Ftps_verbinden_Zertifikat_wird_gefragt_und_gemerkt(string protokoll, int fragen)
    {
        using var u = new ServerUmgebung();
        var id = await u.Favorit(protokoll);
        var v = (await u.Rufe("sitzung.verbinden", new { id }))!;
        Assert.Equal((false, Heim), ((bool)v["terminal"]!, (string?)v["ordner"]));
        // Plain ftp has no certificate and asks nothing. Both ftps kinds ask once and store a
        // "SHA256:" fingerprint.
        Assert.Equal(fragen, u.Fragen);
        Assert.Equal(fragen == 1, ((string?)(await u.Verbindungen()).Single().k["fingerabdruck"] ?? "").StartsWith("SHA256:"));
        Assert.Contains("bravitest", await u.Namen((string)v["sitzung"]!, "/home"));
    }

    [Fact]
    public async Task Ftps_verbindet_nach_Leerlauf_neu_ohne_wieder_zu_fragen()
    {
        using var u = new ServerUmgebung();
        var s = await u.Verbinden(await u.Favorit("ftpsi"));
        // Der Testserver für implizites FTPS trennt nach 2 s Leerlauf; FluentFTP verbindet dann neu.
        await Task.Delay(3000);
        Assert.Contains("bravitest", await u.Namen(s, "/home"));
        Assert.Equal(1, u.Fragen);
    }

    [Fact]
    public async Task Hostschluessel_abgelehnt_oder_geaendert_verbindet_nicht()
    {
        using var u = new ServerUmgebung { Vertrauen = false };
        var id = await u.Favorit();
        // Declining the key stores nothing. A fingerprint that differs from the stored one then
        // stops the connection with a warning.
        Assert.Equal("Verbindung abgebrochen: Dem Server wurde nicht vertraut.", await u.Fehler("sitzung.verbinden", new { id }));
        Assert.Null((await u.Verbindungen()).Single().k["fingerabdruck"]);
        await u.Rufe("favoriten.setzen", new { id, feld = "fingerabdruck", wert = "SHA256:anders" });
        Assert.StartsWith("WARNUNG: Der Server meldet sich mit einem anderen Schlüssel", await u.Fehler("sitzung.verbinden", new { id }));
    }

    [Fact]
    public async Task Passwort_falsch_fehlend_und_Schluessel()
    {
        using var u = new ServerUmgebung();
        var falsch = await u.Favorit(passwort: "falsch");
        Assert.Equal("Anmeldung abgelehnt: Benutzername oder Passwort stimmt nicht.", await u.Fehler("sitzung.verbinden", new { id = falsch }));
        var ohne = await u.Favorit(passwort: "");
        // "PASSWORT_FEHLT" comes back as a code, not a text. The retry passes the password beside
        // the id.
        Assert.Equal("PASSWORT_FEHLT", await u.Fehler("sitzung.verbinden", new { id = ohne }));
        await u.Verbinden(ohne, new { id = ohne, passwort = ServerUmgebung.E("PASSWORT") });
        var schluessel = await u.Favorit(passwort: "", mehr: new { anmeldung = "schluessel", schluessel = ServerUmgebung.E("SCHLUESSEL") });
        await u.Verbinden(schluessel);
    }

    [Theory]
    [InlineData("sftp")]
    [InlineData("ftps")]
    public async Task Ohne_Passwort_fragt_der_zweite_Versuch_nicht_noch_einmal_nach_dem_Schluessel(string protokoll)
    {
        using var u = new ServerUmgebung();
        var id = await u.Favorit(protokoll, passwort: "");
        Assert.Equal("PASSWORT_FEHLT", await u.Fehler("sitzung.verbinden", new { id }));
        await u.Verbinden(id, new { id, passwort = ServerUmgebung.E("PASSWORT") });
        // The host was trusted on the first, failed attempt, so the retry with a password must not
        // ask again.
        Assert.Equal(1, u.Fragen);
    }

    [Theory]
    [InlineData("sftp")]
    [InlineData("ftp")]
    public async Task Serverfenster_Ordner_Umbenennen_Rechte_Loeschen_Trennen(string protokoll)
    {
        using var u = new ServerUmgebung();
        var s = await u.Verbinden(await u.Favorit(protokoll));
        var o = Heim + "/t-" + Guid.NewGuid().ToString("N")[..8];
        await u.Rufe("sitzung.ordnerNeu", new { sitzung = s, pfad = o });
        await u.Rufe("sitzung.ordnerNeu", new { sitzung = s, pfad = o + "/a" });
        await u.Rufe("sitzung.umbenennen", new { sitzung = s, alt = o + "/a", neu = o + "/b" });
        // modus is given as octal digits, so 700 reads back as "drwx------".
        await u.Rufe("sitzung.rechte", new { sitzung = s, pfad = o + "/b", modus = 700 });
        await u.Rufe("sitzung.ordnerNeu", new { sitzung = s, pfad = o + "/b/.versteckt" });
        var l = (await u.Rufe("sitzung.liste", new { sitzung = s, pfad = o, versteckte = false }))!;
        Assert.Equal((o + "/b", "drwx------", Heim), ((string?)l["eintraege"]![0]!["pfad"], (string?)l["eintraege"]![0]!["rechte"], (string?)l["eltern"]));
        await u.Rufe("sitzung.loeschen", new { sitzung = s, pfade = new[] { o + "/b", o } });
        // The listing holds only the name below Heim, so Heim and the slash are cut off.
        Assert.DoesNotContain(o[(Heim.Length + 1)..], await u.Namen(s, Heim));
        await u.Rufe("sitzung.trennen", new { sitzung = s });
        Assert.Equal("Diese Verbindung ist nicht mehr offen.", await u.Fehler("sitzung.liste", new { sitzung = s, pfad = Heim }));
    }

    [Fact]
    public async Task Hochladen_und_Herunterladen_aus_Pfaden_Zusatz_und_Dialogen()
    {
        using var u = new ServerUmgebung();
        var s = await u.Verbinden(await u.Favorit());
        var o = Heim + "/t-" + Guid.NewGuid().ToString("N")[..8];
        await u.Rufe("sitzung.ordnerNeu", new { sitzung = s, pfad = o });
        var a = u.Datei("hoch/a.txt", "Inhalt A");
        var b = u.Datei("hoch/b.txt", "Inhalt B");
        var c = u.Datei("hoch/c.txt", "Inhalt C");
        await u.Fertig((string)(await u.Rufe("sitzung.hochladen", new { sitzung = s, ziel = o, pfade = new[] { a }, ueberschreiben = true }))!);
        // The upload can be named three ways: pfade in the parameters, pfade in the extra data,
        // or, with neither, the file dialog.
        await u.Fertig((string)(await u.Rufe("sitzung.hochladen", new { sitzung = s, ziel = o }, new JsonObject { ["pfade"] = new JsonArray(b) }))!);
        u.Host.Dateien.Enqueue(new[] { c });
        Assert.Equal("fertig", (string?)(await u.Fertig((string)(await u.Rufe("sitzung.hochladen", new { sitzung = s, ziel = o }))!))["status"]);
        Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, await u.Namen(s, o));

        var runter = Directory.CreateDirectory(Path.Combine(u.Daten, "runter")).FullName;
        var t = await u.Fertig((string)(await u.Rufe("sitzung.herunterladen", new { sitzung = s, quellen = new[] { o }, ziel = runter }))!);
        // von counts files and gesamt counts bytes: three files of 8 bytes each ("Inhalt A" and so
        // on) make 24.
        Assert.Equal((3, 24), ((int)t["von"]!, (int)t["gesamt"]!));
        // A downloaded folder is recreated under its own name inside the target.
        Assert.Equal("Inhalt B", File.ReadAllText(Path.Combine(runter, Path.GetFileName(o), "b.txt")));
        u.Host.Ordner.Enqueue(runter);
        // Without ziel, the folder dialog picks the target.
        await u.Fertig((string)(await u.Rufe("sitzung.herunterladen", new { sitzung = s, quellen = new[] { o + "/a.txt" } }))!);
        Assert.True(File.Exists(Path.Combine(runter, "a.txt")));
        await u.Rufe("sitzung.loeschen", new { sitzung = s, pfade = new[] { o } });
    }

    [Fact]
    public async Task Abgebrochenes_Hochladen_laesst_kein_glxteil_zurueck()
    {
        using var u = new ServerUmgebung();
        var s = await u.Verbinden(await u.Favorit());
        var (name, status) = await u.HochladenAbbrechen(s, Heim);
        Assert.Equal("abgebrochen", status);
        var namen = await u.Namen(s, Heim);
        // Neither the ".glxteil" partial file nor the final name may remain after the abort.
        Assert.DoesNotContain(name + ".glxteil", namen);
        Assert.DoesNotContain(name, namen);
    }

    [Fact]
    public async Task Ftps_fragt_nach_abgebrochenem_Hochladen_nicht_noch_einmal_nach_dem_Zertifikat()
    {
        using var u = new ServerUmgebung();
        var s = await u.Verbinden(await u.Favorit("ftps"));
        // Nach dem Abbruch verbindet FluentFTP neu, bevor das Teilstück gelöscht wird.
        Assert.Equal("abgebrochen", (await u.HochladenAbbrechen(s, Heim)).status);
        Assert.Equal(1, u.Fragen);
    }

    [Fact]
    public async Task Terminal_Eingabe_Groesse_Ausgabe_und_getrennt()
    {
        using var u = new ServerUmgebung();
        var s = await u.Verbinden(await u.Favorit());
        await u.Rufe("sitzung.groesse", new { sitzung = s, spalten = 120, zeilen = 40 });
        // The shell must evaluate $((40+2)). The typed line holds no "bravi42", so finding it
        // proves real output rather than echoed input.
        await u.Rufe("sitzung.eingabe", new { sitzung = s, text = "stty size; echo bravi$((40+2))\n" });
        string Ausgabe()
        {
            // Events arrive on other threads, so the list is read under its lock.
            lock (u.Ereignisse)
                return Encoding.UTF8.GetString(u.Ereignisse.Where(e => (string?)e["e"] == "term")
                    .SelectMany(e => Convert.FromBase64String((string)e["p"]!["daten"]!)).ToArray());
        }
        await Umgebung.Bis(() => Ausgabe().Contains("bravi42"));
        // stty size prints rows, then columns, so the resize to 120×40 shows as "40 120".
        Assert.Contains("40 120", Ausgabe());
        await u.Rufe("sitzung.eingabe", new { sitzung = s, text = "exit\n" });
        // exit ends the shell, and the session then reports "getrennt".
        Assert.Equal(s, (string?)(await u.Warten("getrennt"))["sitzung"]);
    }

    [Fact]
    public async Task Oeffnen_laedt_in_einen_Temp_Ordner_und_meldet_das_Speichern()
    {
        using var u = new ServerUmgebung();
        var s = await u.Verbinden(await u.Favorit());
        var name = "o-" + Guid.NewGuid().ToString("N")[..8] + ".txt";
        await u.Fertig((string)(await u.Rufe("sitzung.hochladen", new { sitzung = s, ziel = Heim, pfade = new[] { u.Datei(name, "alt") } }))!);
        await u.Rufe("sitzung.oeffnen", new { sitzung = s, pfad = Heim + "/" + name });
        // Opening runs in the background, so wait until the window has been asked to open the
        // local copy.
        await Umgebung.Bis(() => { lock (u.Host.Geoeffnet) return u.Host.Geoeffnet.Count == 1; });
        var lokal = u.Host.Geoeffnet[0];
        // The copy lies one folder below bravitix-offen in the temp folder.
        Assert.Equal(("alt", Path.Combine(Path.GetTempPath(), "bravitix-offen")), (File.ReadAllText(lokal), Path.GetDirectoryName(Path.GetDirectoryName(lokal))));
        File.WriteAllText(lokal, "neu");
        // Saving the local copy raises "geaendert" with the session, the local file and the server
        // path.
        var g = await u.Warten("geaendert");
        Assert.Equal((s, lokal, Heim + "/" + name), ((string?)g["sitzung"], (string?)g["lokal"], (string?)g["ziel"]));
        await u.Rufe("sitzung.loeschen", new { sitzung = s, pfade = new[] { Heim + "/" + name } });
    }
}
