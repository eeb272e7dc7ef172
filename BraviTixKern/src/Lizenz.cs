/*
 * Manages the program's license state. It covers a trial period that starts on first use,
 * activation of a token against a license server whose answers must carry an RSA signature bound
 * to this machine's ID, and a later recheck with a grace window. State lives in one JSON file that
 * Lesen and Schreiben read and rewrite whole under a per-instance lock, while the trial start is
 * mirrored to a registry value (or a file in the user profile outside Windows). Zustand derives
 * the visible state from the file on each call; Aktivieren, Nachpruefen, VersionHolen and
 * TokenEntfernen change the file. The static hooks Ersatz and RegistryErsatz replace the network
 * call and the trial marker when set.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace BraviTix.Kern;

/// <summary>
/// Lizenzprüfung: Testzeit, Freischaltung über den Lizenzserver mit
/// unterschriebenen Antworten, Nachprüfung mit 14 Tagen Karenz.
/// Der Master-Token liegt nur als Hash im Programm.
/// </summary>
public sealed class Lizenz
{
    /// <summary>
    /// Used both as the trial length and as the upper bound of what TestRest returns.
    /// </summary>
    public const int Testtage = 14;
    /// <summary>
    /// Number of days after the last successful server check (geprueftAm) during which an activated
    /// license still counts as licensed in Zustand.
    /// </summary>
    private const int KarenzTage = 14;

    /// <summary>
    /// Anfrage builds every request URL as https plus this host plus the endpoint path.
    /// </summary>
    public const string Server = "lizenzserver.example";
    /// <summary>
    /// Compared in IstMaster with the lowercase hex SHA-256 of the trimmed, upper-cased token.
    /// </summary>
    private const string MasterHash =
        "291920c7a2a3d153a60dec8bd14a5fddd3a34f8824de5b4b59dcd9bc3f4d1ca4";

    /// <summary>
    /// Subkey under the current user's registry hive whose value "Erststart" holds the trial start
    /// in round-trip format.
    /// </summary>
    private const string RegPfad = @"Software\LANVEDOR Tools\BRAVITIX";

    /// <summary>
    /// Imported afresh in SignaturPruefen on every check; only signatures made with the matching
    /// private key verify.
    /// </summary>
    private const string Schluessel = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzWaCDPOVv866BzQNHDbO
        Gahx1TBNb5w62mkbuWKedw7M5JfKOFwmO2otydehKQm71+mjmvng3JXjxICDmmNw
        6gHkPxe7dzFtFadekJK1ISGmfD1fLefKig1H2KLr6nfB7T1uyBPJLUJa1B37fbP+
        RsHLcAVlqj2FScPjTlFE2+yYflxgVtZoSaFK2yxEG1MPuSqT/ikj+WXcPNZ5BKWB
        lmDXSJMo5KO/mNR0OOyjgbHun3J23v4Brjb2IOoqIoQDJjt/lNJfNRUUTFKGkHA0
        qpPdNI7fCDjQ8Gg+lt1RYu64Tr7Umy5y4uT/LmXps4ZGXpiGB6aT7/jSNKk8dpsT
        dQIDAQAB
        -----END PUBLIC KEY-----
        """;

    private readonly string datei;
    /// <summary>
    /// Serializes reads and writes within one instance only; two instances on the same folder do
    /// not share this lock.
    /// </summary>
    private readonly object sperre = new();

    /// <summary>
    /// One client shared by all instances, with a 12-second timeout that surfaces in Anfrage as
    /// TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Netz =
        new(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(12) };

    public Lizenz(string ordner) => datei = Path.Combine(ordner, "lizenz.json");

    /// <summary>
    /// Art eines Tokens ohne Netz. Entwickler-Keys beginnen mit GLXE-.
    /// </summary>
    public static string TokenArt(string token)
    {
        // Null counts as empty, and case and surrounding spaces are ignored, so " glxe-abc " gives
        // "entwickler"; an unknown prefix gives an empty string.
        var t = (token ?? "").Trim().ToUpperInvariant();
        if (t.StartsWith("GLXM-")) return "master";
        if (t.StartsWith("GLXE-")) return "entwickler";
        if (t.StartsWith("LANVEDOR-")) return "standard";
        return "";
    }

    // ====================================================================
    // DIE LIZENZDATEI
    // ====================================================================

    private JsonObject Lesen()
    {
        lock (sperre)
        {
            try
            {
                // A missing file, invalid JSON, a non-object root or any read error all yield an
                // empty object, so callers see a fresh state instead of an exception.
                if (!File.Exists(datei)) return new JsonObject();
                return JsonNode.Parse(File.ReadAllText(datei)) as JsonObject ?? new JsonObject();
            }
            catch { return new JsonObject(); }
        }
    }

    private void Schreiben(JsonObject d)
    {
        lock (sperre)
        {
            // über eine Hilfsdatei und Umbenennen, sonst liegt bei ungünstigem
            // Abbruch eine halb geschriebene Datei da
            var temp = datei + ".neu";
            File.WriteAllText(temp, d.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // Overwrites the existing file. Write errors are not caught here, so they propagate to
            // the caller of Schreiben.
            File.Move(temp, datei, true);
        }
    }

    // ====================================================================
    // RECHNER, BEGINN, UNTERSCHRIFT
    // ====================================================================

    /// <summary>Kennung des Rechners: Rechnername, Nutzer und Prozessorzahl gehasht.</summary>
    public static string RechnerId()
    {
        // A change in machine name, user account or processor count yields a different ID, and
        // signed payloads bound to the old ID then fail in UnterschriftGueltig.
        var basis = string.Join("|", Environment.MachineName, Environment.UserName,
                                     "bravitix", Environment.ProcessorCount);
        // Keeps the first 32 hex characters of the SHA-256 digest, in lowercase.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis)))[..32].ToLowerInvariant();
    }

    private static bool IstMaster(string token)
    {
        // Lowercase hex matches the form of MasterHash; FixedTimeEquals then compares the two byte
        // strings without stopping at the first difference.
        var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim().ToUpperInvariant())))
                       .ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(h),
                                                       Encoding.UTF8.GetBytes(MasterHash));
    }

    /// <summary>
    /// Prüft die RSA-Unterschrift (SHA256, PKCS#1) mit dem eingebauten Schlüssel.
    /// </summary>
    public static bool SignaturPruefen(string nutzlast, string signatur)
    {
        // Empty input returns false before the key is loaded; a malformed Base64 signature or any
        // other exception also returns false.
        if (string.IsNullOrEmpty(nutzlast) || string.IsNullOrEmpty(signatur)) return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(Schluessel);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(nutzlast), Convert.FromBase64String(signatur),
                                   HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>Unterschrift, Token und Rechner müssen stimmen, sonst null.</summary>
    private static JsonObject? UnterschriftGueltig(string token, string? nutzlast, string? signatur)
    {
        // The signature is checked before the payload is parsed, so no field of an unsigned
        // payload is ever read.
        if (nutzlast == null || signatur == null || !SignaturPruefen(nutzlast, signatur)) return null;
        try
        {
            if (JsonNode.Parse(nutzlast) is not JsonObject d) return null;
            // Compares tokens case-insensitively and rejects a blank token, even when the payload
            // token is blank too.
            if (((string?)d["token"] ?? "").Trim().ToUpperInvariant()
                != token.Trim().ToUpperInvariant() || token.Trim() == "") return null;
            // The payload must name exactly the current RechnerId, which binds a signed answer to
            // one machine and user.
            if ((string?)d["rechner"] != RechnerId()) return null;
            var ablauf = d["ablauf"];
            // A missing or unparseable "ablauf" means no expiry; only a parseable date already in
            // the past rejects the payload.
            if (ablauf != null
                && DateTimeOffset.TryParse((string?)ablauf, out var a) && a < DateTimeOffset.Now)
                return null;
            var produkt = (string?)d["produkt"] ?? "";
            // An empty "produkt" is accepted. Otherwise the payload must name "bravitix", either
            // directly or inside the "produkte" array.
            if (produkt != "" && produkt != "bravitix"
                && !(((d["produkte"] as JsonArray)?.Any(x => (string?)x == "bravitix")) ?? false))
                return null;
            // Callers read email, art and lizenzBis from this signed object instead of from
            // unsigned fields.
            return d;
        }
        catch { return null; }
    }

    /// <summary>
    /// Ersatz für den Serveraufruf und für den Registry-Merker.
    /// </summary>
    public static Func<string, object, Task<(int, JsonObject?, string?)>>? Ersatz;
    /// <summary>
    /// When set, names a file that replaces both the registry value and the home-folder marker for
    /// reads and writes.
    /// </summary>
    public static string? RegistryErsatz;

    private string RegLesen()
    {
        if (RegistryErsatz != null) return File.Exists(RegistryErsatz) ? File.ReadAllText(RegistryErsatz) : "";
        // außerhalb von Windows liegt der Merker als Datei im Nutzerordner
        if (!OperatingSystem.IsWindows())
        {
            // Outside Windows the marker's content is trimmed, and read errors give an empty
            // string.
            try { return File.Exists(MacMerker) ? File.ReadAllText(MacMerker).Trim() : ""; }
            catch { return ""; }
        }
        try
        {
            // A missing key gives null and a missing or non-string value gives "", so TestBeginn
            // then relies on the JSON file alone.
            using var k = Registry.CurrentUser.OpenSubKey(RegPfad);
            return k?.GetValue("Erststart") as string ?? "";
        }
        catch { return ""; }
    }

    private void RegSchreiben(string wert)
    {
        // A write to the substitute file can throw, whereas failures on the registry or
        // home-folder marker are swallowed.
        if (RegistryErsatz != null) { File.WriteAllText(RegistryErsatz, wert); return; }
        if (!OperatingSystem.IsWindows()) { try { File.WriteAllText(MacMerker, wert); } catch { } return; }
        try { using var k = Registry.CurrentUser.CreateSubKey(RegPfad); k.SetValue("Erststart", wert); }
        catch { }
    }

    private static string MacMerker => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".bravitix-erststart");

    /// <summary>
    /// Collects the start from the file and from the marker and uses the earliest, so deleting only
    /// one of them does not restart the trial.
    /// </summary>
    private DateTimeOffset TestBeginn()
    {
        var d = Lesen();
        var bisher = new List<DateTimeOffset>();
        if (DateTimeOffset.TryParse((string?)d["testBeginn"], out var a1)) bisher.Add(a1);
        if (DateTimeOffset.TryParse(RegLesen(), out var a2)) bisher.Add(a2);
        // First use: both stores receive the same current UTC time.
        if (bisher.Count == 0)
        {
            var eben = DateTimeOffset.UtcNow;
            d["testBeginn"] = eben.ToString("o");
            Schreiben(d);
            RegSchreiben(eben.ToString("o"));
            return eben;
        }
        var fruehester = bisher.Min();
        // Example: the file holds the 10th and the marker the 3rd, so the file is rewritten to the
        // 3rd. The file is written only when its string differs, while the marker is rewritten on
        // every call.
        if ((string?)d["testBeginn"] != fruehester.ToString("o"))
        {
            d["testBeginn"] = fruehester.ToString("o");
            Schreiben(d);
        }
        RegSchreiben(fruehester.ToString("o"));
        return fruehester;
    }

    /// <summary>
    /// Verbleibende Testtage, begrenzt auf 0 bis Testtage.
    /// </summary>
    public int TestRest()
    {
        // Ceiling counts a started day as a whole one: 2.3 days left gives 3. The clamp caps a
        // start lying in the future at Testtage and a finished trial at 0.
        var rest = (TestBeginn().AddDays(Testtage) - DateTimeOffset.UtcNow).TotalDays;
        return (int)Math.Max(0, Math.Min(Testtage, Math.Ceiling(rest)));
    }

    // ====================================================================
    // ZUSTAND
    // ====================================================================

    public JsonObject Zustand()
    {
        // Built afresh on every call. The branches are checked in order master, activation, trial,
        // and each returns as soon as it applies.
        var d = Lesen();
        var o = new JsonObject
        {
            ["produkt"] = "bravitix",
            ["rechner"] = RechnerId(),
            ["serverVersion"] = (string?)d["serverVersion"] ?? "",
            ["versionHinweis"] = (string?)d["versionHinweis"] ?? "",
            ["versionHinweisEn"] = (string?)d["versionHinweisEn"] ?? "",
            ["abgelehnt"] = (string?)d["abgelehnt"] ?? "",
        };
        var token = (string?)d["token"] ?? "";
        o["token"] = token;
        o["tokenArt"] = TokenArt(token);

        // The stored master flag alone is not enough; the stored token must also hash to
        // MasterHash.
        if ((bool?)d["master"] == true && IstMaster(token))
        {
            o["art"] = "master"; o["darf"] = true;
            o["text"] = "Master-Lizenz, nur für den Hersteller";
            o["inhaber"] = "Max Muster (Hersteller)"; o["email"] = "";
            return o;
        }
        // Without a parseable geprueftAm an active flag is ignored and the trial branch decides.
        if ((bool?)d["aktiv"] == true && DateTimeOffset.TryParse((string?)d["geprueftAm"], out var geprueft))
        {
            // The stored payload is verified again on each call, so a changed machine ID or a
            // passed expiry turns the state into "ungueltig".
            var prueft = UnterschriftGueltig(token, (string?)d["nutzlast"], (string?)d["signatur"]);
            if (prueft == null)
            {
                o["art"] = "ungueltig"; o["darf"] = false;
                o["text"] = "Die gespeicherte Freischaltung ist ungültig. Bitte den Token neu eintragen.";
                return o;
            }
            // Example: last check 15 days ago gives alter 15, more than KarenzTage, so the state
            // becomes "pruefung" and connecting is refused.
            var alter = (DateTimeOffset.UtcNow - geprueft).TotalDays;
            var inhaber = d["inhaber"] as JsonObject;
            var name = ((string?)inhaber?["name"] ?? "").Trim();
            // Falls back to first and last name when the stored owner has no full name.
            if (name == "") name = ((string?)inhaber?["vorname"] + " " + (string?)inhaber?["nachname"]).Trim();
            // The signed email takes precedence over the unsigned one stored in the file.
            var email = (string?)prueft["email"] ?? (string?)d["email"] ?? "";
            o["inhaber"] = name; o["email"] = email;
            // Accepts both spellings of the end date from the signed payload.
            o["bis"] = (string?)prueft["lizenzBis"] ?? (string?)prueft["lizenz_bis"] ?? "";
            var art = ((string?)prueft["art"] ?? "").ToLowerInvariant();
            o["laufzeit"] = art;
            if (alter <= KarenzTage)
            {
                o["art"] = "lizenziert"; o["darf"] = true;
                // Joins only the non-empty parts: name only gives "Lizenziert für Name", neither
                // gives just "Lizenziert".
                o["text"] = "Lizenziert" + (name != "" || email != "" ? " für " + string.Join(", ", new[] { name, email }.Where(x => x != "")) : "");
                return o;
            }
            o["art"] = "pruefung"; o["darf"] = false;
            o["text"] = "Die Lizenz muss neu geprüft werden. Bitte einmal mit dem Internet verbinden.";
            return o;
        }
        // TestRest calls TestBeginn, which can create or rewrite the file and the marker, so even
        // reading the state writes.
        var rest = TestRest();
        o["testRest"] = rest; o["testTage"] = Testtage;
        if (rest > 0)
        {
            o["art"] = "test"; o["darf"] = true;
            o["text"] = $"Testversion: noch {rest} {(rest == 1 ? "Tag" : "Tage")}";
            return o;
        }
        o["art"] = "abgelaufen"; o["darf"] = false;
        o["text"] = "Die Testzeit ist abgelaufen. Favoriten, Symbole und Einstellungen bleiben nutzbar. Zum Verbinden braucht es eine Lizenz.";
        return o;
    }

    /// <summary>Ob das Verbinden erlaubt ist.</summary>
    public bool Darf() => (bool?)Zustand()["darf"] == true;

    // ====================================================================
    // FREISCHALTEN, NACHPRÜFEN, ENTFERNEN
    // ====================================================================

    /// <summary>
    /// Aufruf des Lizenzservers: POST mit JSON, zwölf Sekunden, und ein Versagen
    /// des Netzes kommt als Fehlertext, nicht als Ausnahme.
    /// </summary>
    private static async Task<(int Status, JsonObject? Daten, string? Fehler)> Anfrage(string pfad,
                                                                                       object koerper)
    {
        // With Ersatz set, the hook replaces the whole request, including its error handling.
        if (Ersatz != null) return await Ersatz(pfad, koerper);
        try
        {
            // A non-success status raises no exception here; the body is parsed whatever the
            // status.
            using var r = await Netz.PostAsJsonAsync("https://" + Server + pfad, koerper);
            var text = await r.Content.ReadAsStringAsync();
            // An unparseable body keeps the status and adds an error text; valid JSON that is not
            // an object gives Daten null without an error.
            try { return ((int)r.StatusCode, JsonNode.Parse(text) as JsonObject, null); }
            catch { return ((int)r.StatusCode, null, "Unlesbare Antwort vom Server."); }
        }
        catch (TaskCanceledException)
        {
            // Status 0 marks that no HTTP answer arrived at all.
            return (0, null, "Zeitüberschreitung, der Lizenzserver ist nicht erreichbar.");
        }
        catch (Exception e)
        {
            return (0, null, "Keine Verbindung: " + e.Message);
        }
    }

    /// <summary>
    /// Gives other code in the same assembly the same request path, including the Ersatz hook.
    /// </summary>
    internal static Task<(int Status, JsonObject? Daten, string? Fehler)> AnfrageIntern(string pfad,
                                                                                        object koerper)
        => Anfrage(pfad, koerper);

    public async Task<(bool Ok, string Fehler)> Aktivieren(string token)
    {
        // Normalized exactly as in IstMaster and UnterschriftGueltig, so the stored token matches
        // later comparisons.
        token = (token ?? "").Trim().ToUpperInvariant();
        if (token == "") return (false, "Kein Token eingegeben.");

        // der Master-Token wird nur im Programm geprüft, ohne Server
        if (IstMaster(token))
        {
            // Master activation stores no signed payload; Zustand recognizes it only by the master
            // flag and the token hash.
            var dm = Lesen();
            dm["token"] = token;
            dm["master"] = true;
            dm["aktiv"] = true;
            dm["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
            Schreiben(dm);
            return (true, "");
        }
        var (status, daten, fehler) = await Anfrage("/wp-json/lanvedor/v1/aktivieren",
            new { token, rechner = RechnerId(), produkt = "bravitix" });
        if (fehler != null) return (false, fehler);
        // On rejection the server's "grund" is shown when present.
        if (status != 200 || daten == null || (bool?)daten["gueltig"] != true)
            return (false, (string?)daten?["grund"] ?? "Der Token ist nicht gültig.");
        // Jede Antwort braucht eine gültige Unterschrift und die Bindung an diese
        // Rechnerkennung.
        var prueft = UnterschriftGueltig(token, (string?)daten["nutzlast"], (string?)daten["signatur"]);
        // Nothing is written on this path, so the previous license state stays unchanged.
        if (prueft == null)
            return (false, "Die Antwort des Servers trägt keine gültige Unterschrift. Bitte melde dich unter info@lizenzserver.example.");
        var d = Lesen();
        // tokenNeu is computed before the token is overwritten, so an owner stored for a different
        // token is dropped when the server sends none.
        InhaberMerken(d, daten, tokenNeu: (string?)d["token"] != token);
        d["token"] = token;
        d["email"] = (string?)prueft["email"] ?? (string?)daten["email"] ?? "";
        d["aktiv"] = true;
        d["nutzlast"] = (string?)daten["nutzlast"];
        d["signatur"] = (string?)daten["signatur"];
        d["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
        // Clears an earlier rejection and any master state, so Zustand takes the signed-activation
        // branch.
        d.Remove("abgelehnt");
        d.Remove("master");
        VersionMerken(d, daten);
        Schreiben(d);
        return (true, "");
    }

    /// <summary>
    /// Stores the owner from the server's answer, trimmed and cut to fixed lengths by K: a name of
    /// 150 characters is kept at 120.
    /// </summary>
    private static void InhaberMerken(JsonObject d, JsonObject daten, bool tokenNeu)
    {
        var i = daten["inhaber"] as JsonObject;
        if (i != null)
        {
            string K(string n, int l) { var v = ((string?)i[n] ?? "").Trim(); return v.Length > l ? v[..l] : v; }
            var name = K("name", 120);
            if (name == "") name = (K("vorname", 60) + " " + K("nachname", 60)).Trim();
            d["inhaber"] = new JsonObject { ["name"] = name, ["email"] = K("email", 190),
                                            ["vorname"] = K("vorname", 60), ["nachname"] = K("nachname", 60) };
            return;
        }
        // With the same token and no owner in the answer, the stored owner is kept.
        if (tokenNeu) d.Remove("inhaber");
    }

    private static void VersionMerken(JsonObject d, JsonObject a)
    {
        // Plain fields are overwritten on each call, and a missing field becomes "".
        d["serverVersion"] = (string?)a["version"] ?? "";
        d["versionHinweis"] = (string?)a["versionHinweis"] ?? "";
        d["versionHinweisEn"] = (string?)a["versionHinweisEn"] ?? "";
        d["downloadUrl"] = (string?)a["downloadUrl"] ?? "";
        // The signed version pair is replaced only when both parts are present, so the last
        // complete pair survives a partial answer.
        if (!string.IsNullOrEmpty((string?)a["versionNutzlast"])
            && !string.IsNullOrEmpty((string?)a["versionSignatur"]))
        {
            d["versionNutzlast"] = (string?)a["versionNutzlast"];
            d["versionSignatur"] = (string?)a["versionSignatur"];
        }
    }

    /// <summary>Holt nur die Versionsauskunft, ohne Token.</summary>
    public async Task<bool> VersionHolen()
    {
        // Needs no token, so version information is refreshed even during the trial.
        var (status, a, fehler) = await Anfrage("/wp-json/lanvedor/v1/version", new { produkt = "bravitix" });
        if (fehler != null || status != 200 || a == null) return false;
        var d = Lesen();
        VersionMerken(d, a);
        Schreiben(d);
        return true;
    }

    public async Task<JsonObject> Nachpruefen()
    {
        // The outcome of the version request is ignored; the license check runs either way.
        await VersionHolen();
        var d = Lesen();
        var token = (string?)d["token"] ?? "";
        // Master, empty-token and inactive states skip the server check.
        if ((bool?)d["master"] == true || token == "" || (bool?)d["aktiv"] != true)
            return Zustand();

        var (status, a, fehler) = await Anfrage("/wp-json/lanvedor/v1/pruefen",
            new { token, rechner = RechnerId(), produkt = "bravitix" });
        // Network and HTTP failures leave the file untouched, so the KarenzTage window keeps
        // counting from the last success.
        if (fehler != null || status != 200 || a == null) return Zustand();

        if ((bool?)a["gueltig"] == true)
        {
            var prueft = UnterschriftGueltig(token, (string?)a["nutzlast"], (string?)a["signatur"]);
            // An answer without a valid signature neither refreshes nor revokes the license.
            if (prueft == null) return Zustand();
            d["nutzlast"] = (string?)a["nutzlast"];
            d["signatur"] = (string?)a["signatur"];
            d["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
            var email = (string?)prueft["email"];
            if (!string.IsNullOrEmpty(email)) d["email"] = email;
            InhaberMerken(d, a, tokenNeu: false);
            VersionMerken(d, a);
        }
        else
        {
            // Any answer whose "gueltig" is not true deactivates the license while keeping the
            // token; Zustand then falls back to the trial branch.
            d["aktiv"] = false;
            d["abgelehnt"] = (string?)a["grund"] ?? "Token zurückgezogen.";
        }
        Schreiben(d);
        return Zustand();
    }

    public void TokenEntfernen()
    {
        var d = Lesen();
        // testBeginn and the version fields stay, so removing a token does not restart the trial.
        foreach (var k in new[] { "token", "email", "inhaber", "aktiv", "geprueftAm",
                                  "abgelehnt", "master", "nutzlast", "signatur" })
            d.Remove(k);
        Schreiben(d);
    }

    public (string Nutzlast, string Signatur) VersionsAuskunft()
    {
        var d = Lesen();
        // Returns empty strings when no signed version pair has been stored.
        return ((string?)d["versionNutzlast"] ?? "", (string?)d["versionSignatur"] ?? "");
    }

    public (string produkt, string token, string rechner)? UpdateParameter()
    {
        var d = Lesen();
        // Returns null for master and for inactive or tokenless states, so only a server-activated
        // license yields update parameters.
        if ((bool?)d["master"] == true) return null;
        if ((bool?)d["aktiv"] != true || string.IsNullOrEmpty((string?)d["token"])) return null;
        return ("bravitix", (string?)d["token"]!, RechnerId());
    }
}
