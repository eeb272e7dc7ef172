using System.Text;
using System.Text.Json.Nodes;
using BraviTix.Kern;
using Xunit;

namespace BraviTix.Tests;

/// <summary>Import und Export der Serverlisten anderer Programme über favoriten.import und favoriten.export.</summary>
public class ServerlistenTests
{
    /// <summary>
    /// Builds Kunden/Web with the sftp server Shop inside it and the ftps server Ablage at the top
    /// level. Each carries the fields the formats must keep.
    /// </summary>
    static async Task Favoriten(Umgebung u)
    {
        var kunden = (string?)await u.Rufe("favoriten.speichern", new { art = "ordner", name = "Kunden" });
        var unter = (string?)await u.Rufe("favoriten.speichern", new { art = "ordner", name = "Web", ordner = kunden });
        // Shop has a password, but export must not write it, so the import in the theory finds
        // none.
        await u.Rufe("favoriten.speichern", new
        {
            art = "verbindung", name = "Shop", ordner = unter, protokoll = "sftp", host = "shop.example", port = 2200, benutzer = "anna",
            anmeldung = "schluessel", schluessel = "/schluessel/id_shop", startordner = "/var/www", passwort = "Geheim-1",
        });
        await u.Rufe("favoriten.speichern", new { art = "verbindung", name = "Ablage", protokoll = "ftps", host = "ftp.example", benutzer = "max" });
    }

    /// <summary>
    /// neu counts the imported servers. putty and openssh bring back only one, since Ablage does
    /// not come through them. OpenSSH has no folders, so Shop lands directly in "/Import OpenSSH".
    /// </summary>
    [Theory]
    [InlineData("lanvedor", 2, "/Import BRAVITIX/Kunden/Web")]
    [InlineData("putty", 1, "/Import PuTTY/Kunden/Web")]
    [InlineData("moba", 2, "/Import MobaXterm/Kunden/Web")]
    [InlineData("winscp", 2, "/Import WinSCP/Kunden/Web")]
    [InlineData("filezilla", 2, "/Import FileZilla/Kunden/Web")]
    [InlineData("openssh", 1, "/Import OpenSSH")]
    public async Task Export_dann_Import_ergibt_dieselben_Server_ohne_Passwort(string format, int neu, string ordner)
    {
        using var a = new Umgebung();
        await Favoriten(a);
        // The export target comes from the window's save dialog, queued here. The call returns the
        // chosen path.
        var datei = Path.Combine(a.Daten, "BRAVITIX");
        a.Host.Speichern.Enqueue(datei);
        Assert.Equal(datei, (string?)await a.Rufe("favoriten.export", new { format }));
        Assert.Equal(format, a.Host.Filter.Single());

        // A second, empty environment imports the file, so nothing from the exporting side can
        // reach the result.
        using var b = new Umgebung();
        b.Host.Dateien.Enqueue(new[] { datei });
        // The own format is chosen with filter "json", all others with "import". passwoerter is
        // on, yet hatPasswort stays false because no password was exported.
        var r = (await b.Rufe("favoriten.import", new { filter = format == "lanvedor" ? "json" : "import", passwoerter = true }))!;
        Assert.Equal(neu, (int)r["neu"]!);
        var (shop, pfad) = (await b.Verbindungen()).Single(x => (string?)x.k["host"] == "shop.example");
        Assert.Equal(ordner, pfad);
        Assert.Equal(("sftp", 2200, "anna", "/schluessel/id_shop"),
            ((string?)shop["protokoll"], (int)shop["port"]!, (string?)shop["benutzer"], (string?)shop["schluessel"]));
        Assert.False((bool)shop["hatPasswort"]!);
    }

    [Theory]
    [InlineData("putty", "Sessions\\Web%20Server]", "Sessions\\Web%20Server%202]")]
    [InlineData("openssh", "\nHost Web-Server\n", "\nHost Web-Server-2\n")]
    public async Task Gleichnamige_Server_bekommen_eigene_Namen(string format, string erster, string zweiter)
    {
        using var u = new Umgebung();
        // Two "Web Server" entries in different folders would share one name in the flat formats.
        // The second gets " 2", or "-2" in OpenSSH, where the space becomes a dash.
        foreach (var name in new[] { "A", "B" })
        {
            var ordner = (string?)await u.Rufe("favoriten.speichern", new { art = "ordner", name });
            await u.Rufe("favoriten.speichern", new { art = "verbindung", name = "Web Server", ordner, host = name + ".example" });
        }
        // A connection without a host must not be written.
        await u.Rufe("favoriten.speichern", new { art = "verbindung", name = "Ohne Server" });
        var datei = Path.Combine(u.Daten, "liste");
        u.Host.Speichern.Enqueue(datei);
        await u.Rufe("favoriten.export", new { format });
        var text = File.ReadAllText(datei);
        Assert.Contains(erster, text);
        Assert.Contains(zweiter, text);
        // ssh verwirft die ganze Datei, wenn ein "HostName" ohne Wert darin steht.
        if (format == "openssh") Assert.DoesNotContain("Ohne", text);
    }

    [Fact]
    public async Task WinScp_Namen_mit_Umlauten_tragen_die_UTF8_Marke()
    {
        using var a = new Umgebung();
        var ordner = (string?)await a.Rufe("favoriten.speichern", new { art = "ordner", name = "Büro" });
        await a.Rufe("favoriten.speichern", new { art = "verbindung", name = "Drucker", ordner, host = "d.example" });
        var datei = Path.Combine(a.Daten, "WinSCP.ini");
        a.Host.Speichern.Enqueue(datei);
        await a.Rufe("favoriten.export", new { format = "winscp" });
        // A non-ASCII name is percent-encoded as UTF-8 and led by the encoded UTF-8 mark, so "ü"
        // becomes %C3%BC. Import must turn it back into "Büro".
        Assert.Contains("[Sessions\\%EF%BB%BFB%C3%BCro/Drucker]", File.ReadAllText(datei));

        using var b = new Umgebung();
        b.Host.Dateien.Enqueue(new[] { datei });
        await b.Rufe("favoriten.import", new { filter = "import" });
        Assert.Equal("/Import WinSCP/Büro", (await b.Verbindungen()).Single().ordner);
    }

    [Fact]
    public async Task Cyberduck_eine_Datei_je_Server_in_den_gewaehlten_Ordner()
    {
        using var a = new Umgebung();
        await Favoriten(a);
        // For Cyberduck the folder dialog answers, not the save dialog, and the call returns that
        // folder.
        var ordner = Directory.CreateDirectory(Path.Combine(a.Daten, "duck")).FullName;
        a.Host.Ordner.Enqueue(ordner);
        Assert.Equal(ordner, (string?)await a.Rufe("favoriten.export", new { format = "cyberduck" }));
        var dateien = Directory.GetFiles(ordner).Order().ToArray();
        // There is one file per server, named after the server with ".duck".
        Assert.Equal(new[] { "Ablage.duck", "Shop.duck" }, dateien.Select(Path.GetFileName));

        using var b = new Umgebung();
        b.Host.Dateien.Enqueue(dateien);
        Assert.Equal(2, (int)(await b.Rufe("favoriten.import", new { filter = "import", passwoerter = false }))!["neu"]!);
        var ablage = (await b.Verbindungen()).Single(x => (string?)x.k["name"] == "Ablage").k;
        // Ablage was saved without a port, so the 21 is filled in for ftps.
        Assert.Equal(("ftps", 21, "max"), ((string?)ablage["protokoll"], (int)ablage["port"]!, (string?)ablage["benutzer"]));
    }

    [Fact]
    public async Task Abgebrochene_Dialoge_und_doppelte_Server()
    {
        using var u = new Umgebung();
        u.Host.Speichern.Enqueue(null);
        Assert.Null(await u.Rufe("favoriten.export", new { format = "winscp" }));
        // An empty selection from the open dialog makes the import return null.
        u.Host.Dateien.Enqueue(Array.Empty<string>());
        Assert.Null(await u.Rufe("favoriten.import", new { filter = "import" }));
        var config = u.Datei("config", "Host a\n  HostName a.example\nHost b\n  HostName b.example\n");
        u.Host.Dateien.Enqueue(new[] { config });
        // The second import of the same config finds both hosts already present: none are new, and
        // two are counted as doubles.
        await u.Rufe("favoriten.import", new { filter = "import" });
        u.Host.Dateien.Enqueue(new[] { config });
        var r = (await u.Rufe("favoriten.import", new { filter = "import" }))!;
        Assert.Equal((0, 2), ((int)r["neu"]!, (int)r["doppelt"]!));
    }

    /// <summary>
    /// Each row holds the file name, the content and the expected
    /// ordner|name|protokoll|host|port|benutzer|schluessel|passwort. Registry dword values are hex,
    /// so 00000016 is port 22. FileZilla's RemoteDir gives each segment its length, so the 7 covers
    /// "www neu" with its space.
    /// </summary>
    public static TheoryData<string, string, string> Fremddateien => new()
    {
        // PuTTY/KiTTY: regedit schreibt UTF-16; "benutzer@host" geht, Telnet und die Vorgaben nicht.
        { "sitzungen.reg", "Windows Registry Editor Version 5.00\r\n\r\n[HKEY_CURRENT_USER\\Software\\9bis.com\\KiTTY\\Sessions\\Default%20Settings]\r\n\"HostName\"=\"\"\r\n\r\n"
            + "[HKEY_CURRENT_USER\\Software\\9bis.com\\KiTTY\\Sessions\\Mein%20Server]\r\n\"HostName\"=\"root@srv.example\"\r\n\"PortNumber\"=dword:00000016\r\n"
            + "\"Protocol\"=\"ssh\"\r\n\"PublicKeyFile\"=\"C:\\\\Schl\\\\id.ppk\"\r\n\"Folder\"=\"Firma\"\r\n\r\n"
            + "[HKEY_CURRENT_USER\\Software\\9bis.com\\KiTTY\\Sessions\\alt]\r\n\"HostName\"=\"telnet.example\"\r\n\"Protocol\"=\"telnet\"\r\n",
          "/Import PuTTY/Firma|Mein Server|sftp|srv.example|22|root|C:\\Schl\\id.ppk|" },
        // MobaXterm: SSH-Sitzung mit Schlüssel (Feld 14) in einem Ordner; WSL bleibt außen vor.
        { "s.mxtsessions", "[Bookmarks]\r\nSubRep=\r\nImgNum=42\r\nWSL=#151#14%Default%%Interactive shell%%%0#MobaFont%10#0# #-1\r\n\r\n[Bookmarks_1]\r\nSubRep=Firma\\Linux\r\nImgNum=41\r\n"
            + "Mein Server=#109#0%srv.example%2222%root%%-1%-1%%%%%0%0%0%C:\\Schl\\id.ppk%%-1%0%0%0%%1080%%0%0%1#MobaFont%10%0%0%-1%15%236,236,236%30,30,30%180,180,192%0%-1%0%%xterm%-1%0%_Std_Colors_0_%80%24%0%1%-1%<none>%%0%0%-1%-1#0# #-1\r\n",
          "/Import MobaXterm/Firma/Linux|Mein Server|sftp|srv.example|2222|root|C:\\Schl\\id.ppk|" },
        // WinSCP: Namen und Werte mit %XX, das Passwort in der Form von WinSCP.
        { "WinSCP.ini", "[Configuration\\Interface]\r\nRandomSeedFile=x\r\n\r\n[Sessions\\Firma/Mein%20Server]\r\nHostName=ftp.example\r\nUserName=max\r\nFSProtocol=5\r\nFtps=1\r\n"
            + "PublicKeyFile=C:%5CSchl%5Cid.ppk\r\nPassword=A35C46D6E715D6175F2FB2968BF1DA33525DEEEB4C87EE2A4DA091E0324277FFC52A266B17A9C4958A6ABBA770C5719907EC\r\n",
          "/Import WinSCP/Firma|Mein Server|ftpsi|ftp.example|990|max|C:\\Schl\\id.ppk|Geheim1" },
        // FileZilla: verschachtelte Ordner, Passwort als Base64, explizites FTPS, Startordner in FileZillas Pfadform.
        { "sitemanager.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<FileZilla3 version=\"3.66.0\" platform=\"windows\"><Servers><Folder expanded=\"1\">Firma\n"
            + "<Server><Host>ftp.example</Host><Port>21</Port><Protocol>4</Protocol><Type>0</Type><User>max</User><Pass encoding=\"base64\">R2VoZWltMQ==</Pass>"
            + "<Logontype>1</Logontype><RemoteDir>1 0 3 var 7 www neu</RemoteDir><Name>Mein Server</Name></Server></Folder></Servers></FileZilla3>",
          "/Import FileZilla/Firma|Mein Server|ftps|ftp.example|21|max||Geheim1" },
        // FileZilla: ein Passwort, das kein Base64 ist, bleibt weg; der Server kommt trotzdem.
        { "kaputt.xml", "<FileZilla3><Servers><Server><Host>ftp.example</Host><Protocol>0</Protocol><User>max</User><Pass encoding=\"base64\">kein Base64!</Pass></Server></Servers></FileZilla3>",
          "/Import FileZilla|ftp.example|ftp|ftp.example|21|max||" },
        // OpenSSH: "Host *" zählt nicht, "=" trennt wie ein Leerzeichen.
        { "config", "Host *\n    ServerAliveInterval 30\n\nHost Mein-Server alias\n    HostName=srv.example\n    Port 2222\n    User root\n    IdentityFile \"/schl/id\"\n",
          "/Import OpenSSH|Mein-Server|sftp|srv.example|2222|root|/schl/id|" },
    };

    [Theory]
    [MemberData(nameof(Fremddateien))]
    public async Task Import_liest_die_Dateien_der_anderen_Programme(string name, string inhalt, string erwartet)
    {
        using var u = new Umgebung();
        var datei = Path.Combine(u.Daten, name);
        // .reg files are written UTF-16 like regedit's exports; everything else is written UTF-8.
        File.WriteAllText(datei, inhalt, name.EndsWith(".reg") ? Encoding.Unicode : Encoding.UTF8);
        u.Host.Dateien.Enqueue(new[] { datei });
        // Each file holds exactly one usable server. Default settings, telnet, WSL and "Host *"
        // must be skipped.
        Assert.Equal(1, (int)(await u.Rufe("favoriten.import", new { filter = "import", passwoerter = true }))!["neu"]!);
        var (k, ordner) = (await u.Verbindungen()).Single();
        // The password is read back from favoriten.json and decrypted, so the check also covers
        // storing it encrypted.
        var passwort = Tresor.Entschluesseln(Passwort(JsonNode.Parse(File.ReadAllText(Path.Combine(u.Daten, "favoriten.json")))));
        Assert.Equal(erwartet, string.Join("|", ordner, k["name"], k["protokoll"], k["host"], k["port"], k["benutzer"], k["schluessel"], passwort));
        if (name == "sitemanager.xml")
            Assert.Equal("/var/www neu", (string?)k["startordner"]);
    }

    /// <summary>Das verschlüsselte Passwort, wie es in der Favoriten-Datei steht.</summary>
    static string Passwort(JsonNode? n) => n switch
    {
        JsonObject o => o["passwort"] is JsonValue v ? (string)v! : o.Select(x => Passwort(x.Value)).FirstOrDefault(x => x != "") ?? "",
        JsonArray a => a.Select(Passwort).FirstOrDefault(x => x != "") ?? "",
        _ => "",
    };
}
