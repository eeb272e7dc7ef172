/*
 * Keeps a tree of folders and connections in favoriten.json under "baum" and holds no copy in
 * memory. Each public operation takes the lock, reads the tree fresh from disk, changes it in
 * memory and writes the whole file back. Nodes are found by a depth-first walk that yields each
 * object together with the array holding it, so removing, inserting and moving act on that parent
 * array. Secrets are stored as Tresor.Verschluesseln output and are stripped by Oeffentlich,
 * Export and Import.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BraviTix.Kern {
    /// <summary>Verbindungsliste. Die Baumform liegt unter "baum" in der Favoriten-Datei.</summary>
    public sealed class Favoriten {
        private readonly string datei, sicherung;
        private readonly object sperre = new();
        public Favoriten(string ordner) {
            datei = Path.Combine(ordner, "favoriten.json");
            sicherung = datei + ".bak";
        }

        /// <summary>
        /// Tries the main file first, then the backup. An IOException waits 50 ms and retries, up
        /// to 20 times per file. A missing file, any other error, or content without an object
        /// holding a "baum" array moves on to the next path, and if both fail an empty array is
        /// returned. Removing "baum" detaches the array from its parsed parent, which Schreiben
        /// needs because a JsonNode can only have one parent.
        /// </summary>
        private JsonArray Lesen() {
            foreach (string p in new[] { datei, sicherung }) {
                for (int i = 0; i < 20; i++) {
                    try {
                        if (!File.Exists(p)) break;
                        if (JsonNode.Parse(File.ReadAllText(p)) is JsonObject o && o["baum"] is JsonArray b) { o.Remove("baum"); return b; }
                    } catch (IOException) { Thread.Sleep(50); continue; } catch { }
                    break;
                }
            }
            return new JsonArray();
        }

        /// <summary>
        /// The temp name carries the process id so two processes do not write the same temp file.
        /// File.Replace swaps it in and keeps the previous file as .bak; errors propagate to the
        /// caller without retry.
        /// </summary>
        private void Schreiben(JsonArray baum) {
            string z = datei + "." + Environment.ProcessId + ".neu";
            File.WriteAllText(z, new JsonObject { ["version"] = 1, ["baum"] = baum }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            if (File.Exists(datei)) File.Replace(z, datei, sicherung, true); else File.Move(z, datei, true);
        }

        /// <summary>
        /// Walks the tree in pre-order and skips entries that are not objects. Each array is
        /// snapshotted with ToList, so callers may change arrays during the walk.
        /// </summary>
        private static IEnumerable<(JsonObject knoten, JsonArray eltern)> Alle(JsonArray a) {
            foreach (JsonNode n in a.ToList()) {
                if (n is JsonObject k) { yield return (k, a); if (k["kinder"] is JsonArray kind) foreach (var x in Alle(kind)) yield return x; }
            }
        }

        /// <summary>
        /// Returns the first pre-order node whose "id" equals the string exactly, or null.
        /// </summary>
        private static (JsonObject knoten, JsonArray eltern)? Finden(JsonArray baum, string id) {
            foreach (var (k, e) in Alle(baum)) if ((string)k["id"] == id) return (k, e);
            return null;
        }

        /// <summary>Für das Programm: ohne Geheimnisse.</summary>
        public JsonArray Oeffentlich() {
            lock (sperre) {
                // Works on a clone and replaces each secret with a flag that is true only for a
                // non-empty stored value.
                JsonArray b = (JsonArray)Lesen().DeepClone();
                foreach (var (k, _) in Alle(b)) {
                    k["hatPasswort"] = !string.IsNullOrEmpty((string)k["passwort"]);
                    k["hatPassphrase"] = !string.IsNullOrEmpty((string)k["passphrase"]);
                    foreach (string g in Geheim) k.Remove(g);
                }
                return b;
            }
        }

        /// <summary>Eine Verbindung mit allen gespeicherten Feldern.</summary>
        public JsonObject Verbindung(string id) {
            lock (sperre) {
                // The returned clone still contains the encrypted secrets; an unknown id gives
                // null.
                var f = Finden(Lesen(), id);
                return f is null ? null : (JsonObject)f.Value.knoten.DeepClone();
            }
        }

        /// <summary>
        /// Takes the first 12 of the 32 hex characters of the GUID's "N" form.
        /// </summary>
        private static string NeueId() => Guid.NewGuid().ToString("N")[..12];

        public string Speichern(JsonObject p) {
            lock (sperre) {
                JsonArray baum = Lesen();
                string id = (string)p["id"] ?? "";
                JsonObject k;
                // An existing id updates that node in place. An empty or unknown id creates a new
                // node with a fresh id, so the supplied id is dropped.
                if (id != "" && Finden(baum, id) is var f && f is not null) { k = f.Value.knoten; }
                else {
                    id = NeueId();
                    string art = (string)p["art"] == "ordner" ? "ordner" : "verbindung";
                    k = new JsonObject { ["id"] = id, ["art"] = art };
                    if (art == "ordner") { k["kinder"] = new JsonArray(); k["offen"] = true; }
                    string ordner = (string)p["ordner"] ?? "";
                    // The new node goes into the named folder's kinder, or into the root if that
                    // id is missing or is not a folder.
                    JsonArray ziel = ordner != "" && Finden(baum, ordner) is var o && o is not null && o.Value.knoten["kinder"] is JsonArray ko ? ko : baum;
                    ziel.Add(k);
                }
                // Copies only keys listed in Felder that are present in p; a present key with a
                // null value stores null.
                foreach (string feld in Felder) if (p.ContainsKey(feld)) k[feld] = p[feld]?.DeepClone();
                // Example: name "" with host "srv1" becomes "srv1"; with no host either it becomes
                // "Neu".
                if (string.IsNullOrEmpty((string)k["name"])) k["name"] = (string)k["host"] ?? "Neu";
                // A true <secret>Loeschen flag removes the secret; otherwise only a non-empty
                // value replaces it, so leaving it empty keeps the stored one.
                foreach (string g in Geheim) { if ((bool?)p[g + "Loeschen"] == true) k.Remove(g); else if ((string)p[g] is string w && w.Length > 0) k[g] = Tresor.Verschluesseln(w); }
                if ((bool?)p["fingerabdruckVergessen"] == true) k.Remove("fingerabdruck");
                Schreiben(baum);
                return id;
            }
        }

        public void Setzen(string id, string feld, JsonNode wert) {
            lock (sperre) {
                JsonArray baum = Lesen();
                var f = Finden(baum, id);
                if (f is null) return;
                // Writes any key as given, without the Felder filter or encryption; an unknown id
                // writes nothing.
                f.Value.knoten[feld] = wert?.DeepClone();
                Schreiben(baum);
            }
        }

        public void Loeschen(string id) {
            lock (sperre) {
                JsonArray baum = Lesen();
                var f = Finden(baum, id);
                if (f is null) return;
                // Removes the node together with its whole subtree.
                f.Value.eltern.Remove(f.Value.knoten);
                Schreiben(baum);
            }
        }

        public string Duplizieren(string id) {
            lock (sperre) {
                JsonArray baum = Lesen();
                var f = Finden(baum, id) ?? throw new Exception("Nicht gefunden.");
                JsonObject kopie = (JsonObject)f.knoten.DeepClone();
                // Wrapping the clone lets Alle reach the clone itself, so every node of the copied
                // subtree gets a fresh id. Removing it afterwards detaches it for insertion right
                // after the original.
                var huelle = new JsonArray(kopie);
                foreach (var (k, _) in Alle(huelle)) k["id"] = NeueId();
                huelle.Remove(kopie);
                kopie["name"] = (string)kopie["name"] + " (Kopie)";
                f.eltern.Insert(f.eltern.IndexOf(f.knoten) + 1, kopie);
                Schreiben(baum);
                return (string)kopie["id"];
            }
        }

        /// <summary>Einen Eintrag an eine andere Stelle oder in einen anderen Ordner verschieben.</summary>
        public void Verschieben(string id, string ziel, int index) {
            lock (sperre) {
                JsonArray baum = Lesen();
                var f = Finden(baum, id);
                if (f is null) return;
                JsonArray zielKinder = baum;
                if (ziel != "") {
                    var o = Finden(baum, ziel);
                    // A target that is not a folder with a kinder array leaves everything
                    // unchanged.
                    if (o is null || o.Value.knoten["kinder"] is not JsonArray ko) return;
                    // Nicht in sich selbst und nicht in einen eigenen Nachfahren verschieben
                    bool darin = f.Value.knoten["kinder"] is JsonArray mk && Alle(mk).Any(x => (string)x.knoten["id"] == ziel);
                    if (darin || ziel == id) return;
                    zielKinder = ko;
                }
                int alt = f.Value.eltern.IndexOf(f.Value.knoten);
                f.Value.eltern.Remove(f.Value.knoten);
                // Index counts positions before removal. Example: [A,B,C,D], moving A (alt 0) to 3
                // gives index 2 after removal, so the result is [B,C,A,D].
                if (ReferenceEquals(zielKinder, f.Value.eltern) && index > alt) index--;
                // A negative or too large index appends at the end.
                if (index < 0 || index > zielKinder.Count) zielKinder.Add(f.Value.knoten); else zielKinder.Insert(index, f.Value.knoten);
                Schreiben(baum);
            }
        }

        /// <summary>
        /// Built from Oeffentlich, so the export carries hatPasswort/hatPassphrase flags but no
        /// secrets.
        /// </summary>
        public string Export() => new JsonObject { ["braviTixFavoriten"] = 1, ["baum"] = Oeffentlich() }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

        public int Import(string json, string ordnerName) {
            // Parsing happens outside the lock; anything that is not an object with a "baum" array
            // throws.
            JsonArray quelle = (JsonNode.Parse(json) as JsonObject ?? throw new Exception("Die Datei ist keine Favoriten-Datei von BRAVITIX."))["baum"] as JsonArray
                ?? throw new Exception("Die Datei ist keine Favoriten-Datei von BRAVITIX.");
            lock (sperre) {
                JsonArray baum = Lesen();
                JsonArray kopie = (JsonArray)quelle.DeepClone();
                int n = 0;
                foreach (var (k, _) in Alle(kopie)) {
                    // Gives every imported node a fresh id, drops flags and secrets, and counts
                    // only connections.
                    k["id"] = NeueId(); k.Remove("hatPasswort"); k.Remove("hatPassphrase"); foreach (string g in Geheim) k.Remove(g);
                    if ((string)k["art"] == "verbindung") n++;
                }
                // The new open folder is added even when the import holds no connections.
                baum.Add(new JsonObject { ["id"] = NeueId(), ["art"] = "ordner", ["name"] = ordnerName, ["offen"] = true, ["kinder"] = kopie });
                Schreiben(baum);
                return n;
            }
        }

        /// <summary>Aus einer anderswo gelesenen Verbindungsliste anlegen, in einem neuen Ordner.</summary>
        public (int, int) ImportEintraege(string ordnerName, IEnumerable<ImportEintrag> eintraege, bool passwoerter) {
            lock (sperre) {
                JsonArray baum = Lesen();
                // Keys for existing connections: a missing protocol counts as sftp, and a missing
                // or zero port becomes that protocol's default port.
                var vorhanden = new HashSet<string>(Alle(baum).Where(x => (string)x.knoten["art"] == "verbindung")
                    .Select(x => { string prot = (string)x.knoten["protokoll"] ?? "sftp"; string port = x.knoten["port"]?.ToString(); if (string.IsNullOrEmpty(port) || port == "0") port = Standardport(prot); return NeuKey(prot, (string)x.knoten["host"], port, (string)x.knoten["benutzer"]); }));
                var wurzel = new JsonObject { ["id"] = NeueId(), ["art"] = "ordner", ["name"] = ordnerName, ["offen"] = true, ["kinder"] = new JsonArray() };
                int neu = 0, doppelt = 0;
                foreach (var e in eintraege) {
                    string port = e.Port > 0 ? e.Port.ToString() : Standardport(e.Protokoll);
                    // Each key goes into the same set, so duplicates within the imported list are
                    // counted too.
                    if (!vorhanden.Add(NeuKey(e.Protokoll, e.Host, port, e.Benutzer))) { doppelt++; continue; }
                    JsonArray ziel = (JsonArray)wurzel["kinder"];
                    // Builds the Ordner path level by level, reusing a folder of the same name at
                    // that level; new subfolders start closed.
                    foreach (string ordner in e.Ordner) {
                        JsonObject teil = ziel.OfType<JsonObject>().FirstOrDefault(x => (string)x["art"] == "ordner" && (string)x["name"] == ordner);
                        if (teil is null) { teil = new JsonObject { ["id"] = NeueId(), ["art"] = "ordner", ["name"] = ordner, ["offen"] = false, ["kinder"] = new JsonArray() }; ziel.Add(teil); }
                        ziel = (JsonArray)teil["kinder"];
                    }
                    var k = new JsonObject {
                        ["id"] = NeueId(), ["art"] = "verbindung", ["name"] = e.Name, ["symbol"] = "", ["protokoll"] = e.Protokoll,
                        ["host"] = e.Host.Trim(), ["port"] = int.Parse(port), ["benutzer"] = e.Benutzer.Trim(),
                        ["anmeldung"] = e.Schluessel != "" && e.Protokoll == "sftp" ? "schluessel" : "passwort", ["schluessel"] = e.Schluessel,
                        ["startordner"] = e.Startordner,
                        ["terminalDesign"] = "", ["notiz"] = "",
                    };
                    if (passwoerter && e.Passwort != "") k["passwort"] = Tresor.Verschluesseln(e.Passwort);
                    ziel.Add(k);
                    neu++;
                }
                // With no new entries, neither the folder nor the file is written.
                if (neu > 0) { baum.Add(wurzel); Schreiben(baum); }
                return (neu, doppelt);
            }
        }

        /// <summary>
        /// Keys treated as secrets, encrypted on save and removed from every public or exported
        /// copy.
        /// </summary>
        private static readonly string[] Geheim = { "passwort", "passphrase" };
        /// <summary>
        /// The only keys Speichern copies from its input.
        /// </summary>
        private static readonly string[] Felder = { "name", "symbol", "protokoll", "host", "port", "benutzer", "anmeldung", "schluessel", "startordner", "terminalDesign", "notiz" };

        /// <summary>
        /// An empty protocol counts as sftp, the host is trimmed and lowercased, and the user is
        /// only trimmed. Example: ("", " Srv1 ", "22", "root") gives "sftp|srv1|22|root".
        /// </summary>
        internal static string NeuKey(string prot, string host, string port, string ben) => $"{(prot is { Length: > 0 } ? prot : "sftp")}|{host?.Trim().ToLowerInvariant()}|{port}|{ben?.Trim()}";
        /// <summary>
        /// "ftpsi" gives 990, "sftp" gives 22, and any other value, null included, gives 21.
        /// </summary>
        internal static string Standardport(string p) => p == "ftpsi" ? "990" : p == "sftp" ? "22" : "21";
    }
}
