using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BraviTix.Kern.Protokolle;

/// <summary>
/// Serverlisten anderer Programme: PuTTY und KiTTY (.reg), MobaXterm (.mxtsessions), WinSCP (.ini),
/// FileZilla (sitemanager.xml), Cyberduck (.duck, eine Datei je Server) und OpenSSH (config).
/// Gelesen wird in <see cref="ImportEintrag"/>, geschrieben wird aus dem Favoriten-Baum, ohne Passwörter.
/// </summary>
public static class Serverlisten
{
    // ====================================================================
    // LESEN
    // ====================================================================

    /// <summary>Erkennt das Format am Inhalt und liest die Einträge. Liefert auch den Namen des Programms.</summary>
    public static (string Programm, List<ImportEintrag> Eintraege) Lesen(string text)
    {
        var t = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (t.StartsWith("Windows Registry Editor") || t.StartsWith("REGEDIT4")) return ("PuTTY", Putty(t));
        if (t.Contains("<FileZilla3")) return ("FileZilla", FileZilla(t));
        if (t.Contains("<plist")) return ("Cyberduck", Cyberduck(t));
        if (Regex.IsMatch(t, @"^\[Bookmarks(_\d+)?\]", RegexOptions.Multiline)) return ("MobaXterm", Moba(t));
        if (t.Contains("[Sessions\\")) return ("WinSCP", WinScp(t));
        return ("OpenSSH", OpenSsh(t));
    }

    private static IEnumerable<string> Zeilen(string text) => text.Split('\n').Select(z => z.TrimEnd('\r'));

    /// <summary>PuTTY und KiTTY: die Schlüssel unter ...\Sessions\, nur SSH-Sitzungen.</summary>
    public static List<ImportEintrag> Putty(string text)
    {
        var liste = new List<ImportEintrag>();
        ImportEintrag? e = null;
        var protokoll = "ssh";
        void Fertig()
        {
            if (e != null && protokoll == "ssh" && e.Host != "") liste.Add(e);
            e = null;
        }
        foreach (var roh in Zeilen(text))
        {
            var z = roh.Trim();
            if (z.StartsWith('['))
            {
                Fertig();
                var i = z.IndexOf("\\Sessions\\", StringComparison.OrdinalIgnoreCase);
                if (z.StartsWith("[-") || i < 0 || !z.EndsWith(']')) continue;
                var name = Uri.UnescapeDataString(z[(i + 10)..^1]);
                if (name == "Default Settings") continue;
                e = new ImportEintrag { Name = name };
                protokoll = "ssh";
                continue;
            }
            var gleich = z.IndexOf("\"=", StringComparison.Ordinal);
            if (e == null || !z.StartsWith('"') || gleich < 0) continue;
            var wert = z[(gleich + 2)..];
            wert = wert.StartsWith("dword:") ? Convert.ToInt32(wert[6..], 16).ToString() : RegText(wert);
            switch (z[1..gleich])
            {
                case "HostName":
                    // PuTTY nimmt auch "benutzer@host" als Adresse.
                    var at = wert.LastIndexOf('@');
                    if (at > 0 && e.Benutzer == "") e.Benutzer = wert[..at];
                    e.Host = wert[(at + 1)..];
                    break;
                case "PortNumber": e.Port = int.Parse(wert); break;
                case "UserName": if (wert != "") e.Benutzer = wert; break;
                case "Protocol": protokoll = wert; break;
                case "PublicKeyFile": e.Schluessel = wert; break;
                // KiTTY merkt sich den Ordner einer Sitzung.
                case "Folder": e.Ordner = Teile(wert, '\\', '/'); break;
            }
        }
        Fertig();
        return liste;
    }

    private static string RegText(string wert)
    {
        if (wert.Length < 2 || wert[0] != '"') return wert;
        var s = new StringBuilder();
        for (var i = 1; i < wert.Length - 1; i++)
        {
            if (wert[i] == '\\' && i + 1 < wert.Length - 1) i++;
            s.Append(wert[i]);
        }
        return s.ToString();
    }

    private static List<string> Teile(string pfad, params char[] trenner) =>
        pfad.Split(trenner, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>MobaXterm: Abschnitte [Bookmarks] mit SubRep als Ordner; SSH (0), SFTP (7) und FTP (6).</summary>
    public static List<ImportEintrag> Moba(string text)
    {
        var liste = new List<ImportEintrag>();
        var ordner = new List<string>();
        var drin = false;
        foreach (var z in Zeilen(text))
        {
            if (z.StartsWith('['))
            {
                drin = Regex.IsMatch(z.Trim(), @"^\[Bookmarks(_\d+)?\]$");
                ordner = new List<string>();
                continue;
            }
            var gleich = z.IndexOf('=');
            if (!drin || gleich <= 0) continue;
            var schluessel = z[..gleich].Trim();
            var wert = z[(gleich + 1)..];
            if (schluessel == "SubRep") { ordner = Teile(wert, '\\'); continue; }
            var teile = wert.Split('#');
            if (!wert.StartsWith('#') || teile.Length < 3) continue;
            var f = teile[2].Split('%');
            string Feld(int i) => i < f.Length ? f[i].Trim() : "";
            var protokoll = Feld(0) switch { "0" or "7" => "sftp", "6" => "ftp", _ => "" };
            if (protokoll == "" || Feld(1) == "") continue;
            int.TryParse(Feld(2), out var port);
            liste.Add(new ImportEintrag
            {
                Name = schluessel, Host = Feld(1), Port = port, Benutzer = Feld(3), Protokoll = protokoll,
                Schluessel = Feld(0) == "0" ? Feld(14) : "", Ordner = ordner.ToList(),
            });
        }
        return liste;
    }

    /// <summary>WinSCP: [Sessions\Ordner/Name], Namen und Werte mit %XX geschützt.</summary>
    public static List<ImportEintrag> WinScp(string text)
    {
        var liste = new List<ImportEintrag>();
        Dictionary<string, string>? werte = null;
        string pfad = "";
        void Fertig()
        {
            if (werte == null) return;
            string W(string n) => werte.TryGetValue(n, out var w) ? w : "";
            // Ohne Angabe gilt SFTP; 0 bis 2 sind SCP und SFTP, 5 ist FTP, der Rest (WebDAV, S3) fehlt hier.
            var fs = W("FSProtocol") is { Length: > 0 } x ? x : "1";
            var protokoll = fs switch
            {
                "0" or "1" or "2" => "sftp",
                "5" => W("Ftps") switch { "1" => "ftpsi", "2" or "3" => "ftps", _ => "ftp" },
                _ => "",
            };
            if (protokoll != "" && W("HostName") != "")
            {
                var teile = pfad.Split('/');
                int.TryParse(W("PortNumber"), out var port);
                liste.Add(new ImportEintrag
                {
                    Name = teile[^1], Host = W("HostName"), Port = port, Benutzer = W("UserName"),
                    Protokoll = protokoll, Schluessel = W("PublicKeyFile"), Startordner = W("RemoteDirectory"),
                    Passwort = W("Password") == "" ? "" : WinScpPasswort(W("HostName"), W("UserName"), W("Password")),
                    Ordner = teile[..^1].Where(o => o != "").ToList(),
                });
            }
            werte = null;
        }
        foreach (var roh in Zeilen(text))
        {
            var z = roh.Trim();
            if (z.StartsWith('['))
            {
                Fertig();
                if (z.StartsWith("[Sessions\\") && z.EndsWith(']'))
                {
                    pfad = string.Join('/', z[10..^1].Split('/').Select(WinScpText));
                    werte = new Dictionary<string, string>();
                }
                continue;
            }
            var gleich = z.IndexOf('=');
            if (werte != null && gleich > 0) werte[z[..gleich]] = WinScpText(z[(gleich + 1)..]);
        }
        Fertig();
        return liste;
    }

    /// <summary>Ein Text aus der WinSCP-ini: %XX aufgelöst, ohne die UTF-8-Marke, die WinSCP vor Nicht-ASCII-Text setzt.</summary>
    private static string WinScpText(string roh) => Uri.UnescapeDataString(roh).TrimStart('\uFEFF');

    /// <summary>
    /// Das Passwort, wie WinSCP es in der ini ablegt: Hex-Paare, jedes mit 0xA3 verknüpft und umgekehrt;
    /// vorn Merker, Länge und Füllzeichen, bei gesetztem Merker steht Benutzer und Host vor dem Passwort.
    /// </summary>
    public static string WinScpPasswort(string host, string benutzer, string wert)
    {
        try
        {
            var i = 0;
            int Naechstes() { var b = Convert.ToInt32(wert.Substring(i, 2), 16); i += 2; return ~(b ^ 0xA3) & 0xFF; }
            int merker = Naechstes(), laenge;
            if (merker == 0xFF) { Naechstes(); laenge = Naechstes(); }
            else laenge = merker;
            var fuellung = Naechstes();
            i += fuellung * 2;
            var bytes = new byte[laenge];
            for (var k = 0; k < laenge; k++) bytes[k] = (byte)Naechstes();
            var klar = Encoding.UTF8.GetString(bytes);
            if (merker != 0xFF) return klar;
            var vorn = benutzer + host;
            return klar.StartsWith(vorn) ? klar[vorn.Length..] : "";
        }
        catch { return ""; }
    }

    /// <summary>FileZilla: Server in beliebig tiefen Ordnern; das Passwort steht im Klartext oder als Base64.</summary>
    public static List<ImportEintrag> FileZilla(string text)
    {
        var liste = new List<ImportEintrag>();
        void Ordner(XElement el, List<string> pfad)
        {
            foreach (var k in el.Elements())
            {
                if (k.Name == "Folder")
                {
                    Ordner(k, pfad.Append(FileZillaOrdner(k)).ToList());
                    continue;
                }
                if (k.Name != "Server") continue;
                string W(string n) => ((string?)k.Element(n) ?? "").Trim();
                var protokoll = W("Protocol") switch { "0" or "6" or "" => "ftp", "1" => "sftp", "3" => "ftpsi", "4" => "ftps", _ => "" };
                if (protokoll == "" || W("Host") == "") continue;
                var pass = k.Element("Pass");
                var passwort = pass == null || (string?)pass.Attribute("encoding") is "crypt" ? ""
                    : (string?)pass.Attribute("encoding") == "base64" ? Base64Text(pass.Value.Trim())
                    : pass.Value;
                int.TryParse(W("Port"), out var port);
                liste.Add(new ImportEintrag
                {
                    Name = W("Name") == "" ? W("Host") : W("Name"), Host = W("Host"), Port = port, Benutzer = W("User"),
                    Protokoll = protokoll, Schluessel = W("Logontype") == "5" ? W("Keyfile") : "", Passwort = passwort,
                    Startordner = FileZillaPfad(W("RemoteDir")), Ordner = pfad,
                });
            }
        }
        var servers = XDocument.Parse(text).Root?.Element("Servers");
        if (servers != null) Ordner(servers, new List<string>());
        return liste;
    }

    /// <summary>Ein Base64-Passwort als Text; ist es kein gültiges Base64, bleibt es weg.</summary>
    private static string Base64Text(string s)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch (FormatException) { return ""; }
    }

    /// <summary>Der Name eines FileZilla-Ordners ist der Text direkt im Element, vor den Servern darin.</summary>
    private static string FileZillaOrdner(XElement ordner) => string.Concat(ordner.Nodes().OfType<XText>().Select(x => x.Value)).Trim();

    /// <summary>FileZillas Pfadform "1 0 3 var 3 www": Art, Länge des Vorsatzes, dann je Teil Länge und Text.</summary>
    private static string FileZillaPfad(string roh)
    {
        if (roh == "") return "";
        var teile = new List<string>();
        var i = 0;
        string Zahl() { var l = roh.IndexOf(' ', i); if (l < 0) l = roh.Length; var s = roh[i..l]; i = Math.Min(roh.Length, l + 1); return s; }
        try
        {
            Zahl();
            var vorsatz = int.Parse(Zahl());
            i += vorsatz + (vorsatz > 0 ? 1 : 0);
            while (i < roh.Length)
            {
                var l = int.Parse(Zahl());
                teile.Add(roh.Substring(i, l));
                i += l + 1;
            }
        }
        catch { return ""; }
        return "/" + string.Join('/', teile);
    }

    /// <summary>Cyberduck: ein Lesezeichen als plist, ein Server je Datei.</summary>
    public static List<ImportEintrag> Cyberduck(string text)
    {
        var werte = new Dictionary<string, string>();
        var dict = XDocument.Parse(text).Root?.Element("dict");
        string? schluessel = null;
        foreach (var el in dict?.Elements() ?? Enumerable.Empty<XElement>())
        {
            if (el.Name == "key") schluessel = el.Value;
            else if (schluessel != null) { werte[schluessel] = el.Value.Trim(); schluessel = null; }
        }
        string W(string n) => werte.TryGetValue(n, out var w) ? w : "";
        var protokoll = W("Protocol") switch { "sftp" => "sftp", "ftp" => "ftp", "ftps" => "ftps", _ => "" };
        if (protokoll == "" || W("Hostname") == "") return new List<ImportEintrag>();
        int.TryParse(W("Port"), out var port);
        return new List<ImportEintrag> { new()
        {
            Name = W("Nickname") == "" ? W("Hostname") : W("Nickname"), Host = W("Hostname"), Port = port,
            Benutzer = W("Username"), Protokoll = protokoll, Schluessel = W("Private Key File"), Startordner = W("Path"),
        } };
    }

    /// <summary>OpenSSH: je "Host" ein Eintrag, Muster mit * ? ! bleiben außen vor.</summary>
    public static List<ImportEintrag> OpenSsh(string text)
    {
        var liste = new List<ImportEintrag>();
        ImportEintrag? e = null;
        void Fertig()
        {
            if (e != null) { if (e.Host == "") e.Host = e.Name; liste.Add(e); }
            e = null;
        }
        foreach (var roh in Zeilen(text))
        {
            var m = Regex.Match(roh, @"^\s*(\w+)\s*(?:=\s*|\s+)(.*?)\s*$");
            if (roh.TrimStart().StartsWith('#') || !m.Success) continue;
            var wort = m.Groups[1].Value.ToLowerInvariant();
            var wert = m.Groups[2].Value.Trim('"');
            if (wort is "host" or "match")
            {
                Fertig();
                var name = wert.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                if (wort == "host" && name != "" && name.IndexOfAny(new[] { '*', '?', '!' }) < 0) e = new ImportEintrag { Name = name };
                continue;
            }
            if (e == null) continue;
            switch (wort)
            {
                case "hostname": e.Host = wert; break;
                case "port": int.TryParse(wert, out e.Port); break;
                case "user": e.Benutzer = wert; break;
                case "identityfile":
                    e.Schluessel = wert.StartsWith("~/")
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), wert[2..])
                        : wert;
                    break;
            }
        }
        Fertig();
        return liste;
    }

    // ====================================================================
    // SCHREIBEN
    // ====================================================================

    /// <summary>Eine Verbindung aus dem Baum mit ihren Ordnern.</summary>
    private sealed record Server(string Name, string Protokoll, string Host, int Port, string Benutzer,
        string Schluessel, string Startordner, List<string> Ordner);

    private static List<Server> Verbindungen(JsonArray baum)
    {
        var liste = new List<Server>();
        void Gehen(JsonArray a, List<string> ordner)
        {
            foreach (var k in a.OfType<JsonObject>())
            {
                string F(string n) => k[n]?.ToString() ?? "";
                if (F("art") == "ordner")
                {
                    if (k["kinder"] is JsonArray kinder) Gehen(kinder, ordner.Append(F("name")).ToList());
                    continue;
                }
                var protokoll = F("protokoll") == "" ? "sftp" : F("protokoll");
                if (!int.TryParse(F("port"), out var port) || port <= 0) port = int.Parse(Favoriten.Standardport(protokoll));
                liste.Add(new Server(F("name"), protokoll, F("host"), port, F("benutzer"),
                    F("anmeldung") == "passwort" ? "" : F("schluessel"), F("startordner"), ordner));
            }
        }
        Gehen(baum, new List<string>());
        return liste;
    }

    /// <summary>Schreibt die Favoriten im Format eines anderen Programms (putty, moba, winscp, filezilla, openssh).</summary>
    public static void Schreiben(string format, JsonArray baum, string pfad)
    {
        var server = Verbindungen(baum);
        switch (format)
        {
            // regedit schreibt UTF-16 mit BOM; so liest es die Datei auch wieder ein.
            case "putty": File.WriteAllText(pfad, Putty(server), Encoding.Unicode); break;
            case "moba": File.WriteAllText(pfad, Moba(server)); break;
            case "winscp": File.WriteAllText(pfad, WinScp(server)); break;
            case "filezilla": FileZilla(server).Save(pfad); break;
            case "openssh": File.WriteAllText(pfad, OpenSsh(server)); break;
            default: throw new Exception("Dieses Format kennt BRAVITIX nicht: " + format);
        }
    }

    /// <summary>Ein Cyberduck-Lesezeichen je Server in den Ordner. Gibt die Zahl der Dateien zurück.</summary>
    public static int CyberduckSchreiben(JsonArray baum, string ordner)
    {
        var n = 0;
        foreach (var s in Verbindungen(baum))
        {
            var name = string.Concat(s.Name.Split(Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':' }).ToArray()));
            if (name.Trim() == "") name = s.Host;
            var datei = Path.Combine(ordner, name + ".duck");
            for (var z = 2; File.Exists(datei); z++) datei = Path.Combine(ordner, name + " " + z + ".duck");
            var werte = new List<(string, string)>
            {
                ("Protocol", s.Protokoll == "ftpsi" ? "ftps" : s.Protokoll), ("Nickname", s.Name), ("UUID", Guid.NewGuid().ToString()),
                ("Hostname", s.Host), ("Port", s.Port.ToString()), ("Username", s.Benutzer),
            };
            if (s.Startordner != "") werte.Add(("Path", s.Startordner));
            if (s.Schluessel != "") werte.Add(("Private Key File", s.Schluessel));
            var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                new XDocumentType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null),
                new XElement("plist", new XAttribute("version", "1.0"),
                    new XElement("dict", werte.SelectMany(w => new[] { new XElement("key", w.Item1), new XElement("string", w.Item2) }))));
            doc.Save(datei);
            n++;
        }
        return n;
    }

    /// <summary>%XX für alles außer Buchstaben, Ziffern und den erlaubten Zeichen, wie PuTTY und WinSCP Namen schützen.</summary>
    private static string Schuetzen(string s)
    {
        const string erlaubt = "-_.@()+,;=[]{}~!#$&'^";
        var aus = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            if (b < 128 && (char.IsAsciiLetterOrDigit((char)b) || erlaubt.Contains((char)b))) aus.Append((char)b);
            else aus.Append('%').Append(b.ToString("X2"));
        }
        return aus.ToString();
    }

    private static string RegWert(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static string Putty(List<Server> server)
    {
        var s = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
        // Gleichnamige Server bekommen verschiedene Sitzungsnamen ("Web Server 2"), sonst überschreibt einer den anderen.
        var namen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in server.Where(v => v.Protokoll == "sftp"))
        {
            var name = v.Name;
            for (var z = 2; !namen.Add(name); z++) name = v.Name + " " + z;
            s.Append("\r\n[HKEY_CURRENT_USER\\Software\\SimonTatham\\PuTTY\\Sessions\\")
             .Append(Schuetzen(name)).Append("]\r\n")
             .Append("\"HostName\"=").Append(RegWert(v.Host)).Append("\r\n")
             .Append("\"PortNumber\"=dword:").Append(v.Port.ToString("x8")).Append("\r\n")
             .Append("\"UserName\"=").Append(RegWert(v.Benutzer)).Append("\r\n")
             .Append("\"Protocol\"=\"ssh\"\r\n")
             .Append("\"PublicKeyFile\"=").Append(RegWert(v.Schluessel)).Append("\r\n");
            // Den Ordner liest KiTTY; PuTTY übergeht den Wert.
            if (v.Ordner.Count > 0) s.Append("\"Folder\"=").Append(RegWert(string.Join("\\", v.Ordner))).Append("\r\n");
        }
        return s.ToString();
    }

    private const string MobaTerminal = "#MobaFont%10%0%0%-1%15%236,236,236%30,30,30%180,180,192%0%-1%0%%xterm%-1%0%_Std_Colors_0_%80%24%0%1%-1%<none>%%0%0%-1%-1#0# #-1";

    private static string Moba(List<Server> server)
    {
        // Erst die Sitzungen ohne Ordner unter [Bookmarks], dann je Ordner ein [Bookmarks_n].
        var s = new StringBuilder("[Bookmarks]\r\nSubRep=\r\nImgNum=42\r\n");
        var nr = 0;
        foreach (var g in server.GroupBy(v => string.Join("\\", v.Ordner)).OrderBy(g => g.Key != ""))
        {
            if (g.Key != "") s.Append("\r\n[Bookmarks_").Append(++nr).Append("]\r\nSubRep=").Append(g.Key).Append("\r\nImgNum=41\r\n");
            foreach (var v in g)
            {
                var name = v.Name.Replace("=", "-");
                // SFTP-Favoriten werden SSH-Sitzungen (mit Terminal und Dateien), FTP und FTPS FTP-Sitzungen.
                if (v.Protokoll == "sftp")
                    s.Append(name).Append("=#109#0%").Append(v.Host).Append('%').Append(v.Port).Append('%').Append(v.Benutzer)
                     .Append("%%-1%-1%%%%%0%0%0%").Append(v.Schluessel).Append("%%-1%0%0%0%%1080%%0%0%1").Append(MobaTerminal).Append("\r\n");
                else
                    s.Append(name).Append("=#130#6%").Append(v.Host).Append('%').Append(v.Port).Append('%').Append(v.Benutzer)
                     .Append("%%0%-1%%").Append(MobaTerminal).Append("\r\n");
            }
        }
        return s.ToString();
    }

    private static string WinScp(List<Server> server)
    {
        var s = new StringBuilder();
        foreach (var v in server)
        {
            var teile = v.Ordner.Append(v.Name).ToList();
            var name = string.Join('/', teile.Select(Schuetzen));
            // Einen Namen mit Nicht-ASCII-Zeichen liest WinSCP nur hinter der UTF-8-Marke als UTF-8, sonst als ANSI.
            if (teile.Any(t => t.Any(c => c > 127))) name = "%EF%BB%BF" + name;
            s.Append("[Sessions\\").Append(name).Append("]\r\n")
             .Append("HostName=").Append(v.Host).Append("\r\n")
             .Append("PortNumber=").Append(v.Port).Append("\r\n")
             .Append("UserName=").Append(v.Benutzer).Append("\r\n")
             .Append("FSProtocol=").Append(v.Protokoll == "sftp" ? 2 : 5).Append("\r\n")
             .Append("Ftps=").Append(v.Protokoll switch { "ftpsi" => 1, "ftps" => 3, _ => 0 }).Append("\r\n");
            if (v.Schluessel != "") s.Append("PublicKeyFile=").Append(v.Schluessel.Replace("%", "%25").Replace("\\", "%5C")).Append("\r\n");
            if (v.Startordner != "") s.Append("RemoteDirectory=").Append(v.Startordner.Replace("%", "%25")).Append("\r\n");
            s.Append("\r\n");
        }
        return s.ToString();
    }

    private static XDocument FileZilla(List<Server> server)
    {
        var wurzel = new XElement("Servers");
        foreach (var v in server)
        {
            var ziel = wurzel;
            foreach (var o in v.Ordner)
            {
                var f = ziel.Elements("Folder").FirstOrDefault(x => FileZillaOrdner(x) == o);
                if (f == null) { f = new XElement("Folder", new XAttribute("expanded", "1"), o); ziel.Add(f); }
                ziel = f;
            }
            var el = new XElement("Server",
                new XElement("Host", v.Host), new XElement("Port", v.Port),
                new XElement("Protocol", v.Protokoll switch { "sftp" => 1, "ftpsi" => 3, "ftps" => 4, _ => 0 }),
                new XElement("Type", 0), new XElement("User", v.Benutzer),
                // Ohne Passwort fragt FileZilla beim Verbinden danach (2); mit Schlüssel gilt die Schlüsseldatei (5).
                new XElement("Logontype", v.Schluessel != "" && v.Protokoll == "sftp" ? 5 : 2));
            if (v.Schluessel != "" && v.Protokoll == "sftp") el.Add(new XElement("Keyfile", v.Schluessel));
            el.Add(new XElement("Name", v.Name));
            var teile = Teile(v.Startordner, '/');
            if (teile.Count > 0) el.Add(new XElement("RemoteDir", "1 0" + string.Concat(teile.Select(t => " " + t.Length + " " + t))));
            ziel.Add(el);
        }
        return new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement("FileZilla3", new XAttribute("version", "3.66.0"), new XAttribute("platform", "windows"), wurzel));
    }

    private static string OpenSsh(List<Server> server)
    {
        var s = new StringBuilder("# BRAVITIX\n");
        var namen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in server.Where(v => v.Protokoll == "sftp"))
        {
            // Ohne Server oder ohne Namen verwirft ssh die ganze Datei; gleiche Namen machen den zweiten unerreichbar.
            var alias = Regex.Replace(v.Name.Trim(), @"[\s*?!]+", "-");
            if (v.Host.Trim() == "" || alias == "") continue;
            var name = alias;
            for (var z = 2; !namen.Add(name); z++) name = alias + "-" + z;
            s.Append("\nHost ").Append(name).Append('\n')
             .Append("    HostName ").Append(v.Host).Append('\n')
             .Append("    Port ").Append(v.Port).Append('\n');
            if (v.Benutzer != "") s.Append("    User ").Append(v.Benutzer).Append('\n');
            if (v.Schluessel != "") s.Append("    IdentityFile \"").Append(v.Schluessel).Append("\"\n");
        }
        return s.ToString();
    }
}
