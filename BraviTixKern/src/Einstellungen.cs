using System.Text.Json;
using System.Text.Json.Nodes;

namespace BraviTix.Kern {
    /// <summary>Liest und schreibt die Einstellungen-Datei.</summary>
    public sealed class Einstellungen {
        /// <summary>
        /// The backup holds the previous contents after each File.Replace and is only read when the
        /// main file is missing or unreadable.
        /// </summary>
        private readonly string datei, sicherung;
        private readonly object sperre = new();
        // Inhalt nur neu lesen, wenn sich die Datei geändert hat.
        private JsonObject daten = new();
        // MaxValue is no file time, so the first Neuladen always reads, the backup too when the
        // file is missing.
        private DateTime stand = DateTime.MaxValue;
        /// <summary>
        /// Starts true so the first Neuladen in the constructor reads with the full number of tries.
        /// </summary>
        private bool gelesen = true; // ob daten aus der Datei stammt; sonst nie zurückschreiben

        public Einstellungen(string ordner) {
            datei = Path.Combine(ordner, "einstellungen.json");
            sicherung = datei + ".bak";
            lock (sperre) Neuladen();
        }

        // Lesen, und wenn die Datei gerade vom anderen Programm geschrieben wird, kurz warten und wiederholen.
        private static JsonObject Lesen(string pfad, int versuche) {
            for (int i = 0; i < versuche; i++) {
                try {
                    string text = File.ReadAllText(pfad);
                    // An empty or whitespace file counts as unreadable, like broken JSON, so the
                    // caller falls back to the backup.
                    return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
                } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                    Thread.Sleep(100);
                } catch (JsonException) { return null; }
            }
            return null;
        }

        private void Neuladen() {
            try {
                DateTime t = File.Exists(datei) ? File.GetLastWriteTimeUtc(datei) : DateTime.MinValue;
                // The file's last write time serves as the change marker; an unchanged time skips
                // reading only while the last read succeeded.
                if (t == stand && gelesen) return;
                if (t == DateTime.MinValue) {
                    // Im Moment des Austauschs ist die Datei nicht da. Dann hilft nur die Kopie.
                    if (File.Exists(sicherung)) {
                        JsonObject v = Lesen(sicherung, 30);
                        if (v != null) daten = v;
                    }
                    stand = t;
                    gelesen = true;
                    return;
                }
                // After a failed read only 5 tries of 100 ms are made instead of 50, so every
                // later call is not held up for five seconds.
                JsonObject j = Lesen(datei, gelesen ? 50 : 5);
                if (j != null) { daten = j; stand = t; gelesen = true; return; }
                // Die Datei wurde mehrfach zu Unzeit gelesen. Die Kopie gilt dann als der letzte gute Stand.
                if (File.Exists(sicherung)) {
                    JsonObject v = Lesen(sicherung, 30);
                    if (v != null) { daten = v; stand = t; gelesen = true; return; }
                }
                // On an unreadable file the old daten stays in memory for reading, but Setzen
                // refuses to write so that values from the file are not overwritten.
                gelesen = false; // nicht zurückschreiben, sonst gehen Werte verloren
            } catch { gelesen = false; }
        }

        public JsonObject Alle() {
            // A deep copy, so callers can't change the cached object outside the lock.
            lock (sperre) { Neuladen(); return (JsonObject)daten.DeepClone(); }
        }

        public string Text(string s, string vorgabe) {
            lock (sperre) { Neuladen(); return daten[s] is JsonValue v && v.TryGetValue<string>(out string w) ? w : vorgabe; }
        }

        public void Setzen(string s, JsonNode wert) {
            lock (sperre) {
                Neuladen();
                if (!gelesen) throw new IOException("Die Einstellungsdatei ist gerade gesperrt. Bitte gleich noch einmal versuchen.");
                // Reparsing copies the value so a node that already has a parent can be attached,
                // and the caller's node stays unchanged.
                daten[s] = wert is null ? null : JsonNode.Parse(wert.ToJsonString());
                // The process id in the temp name keeps two processes from writing the same temp
                // file.
                string tmp = datei + "." + Environment.ProcessId + ".neu";
                File.WriteAllText(tmp, daten.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                for (int i = 0; ; i++) {
                    try {
                        // Replace keeps the old file as the backup; Move is only for the first
                        // write, when there is nothing to replace.
                        if (File.Exists(datei)) File.Replace(tmp, datei, sicherung, true); else File.Move(tmp, datei, true);
                        break;
                    } catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && i < 60) {
                        Thread.Sleep(50);
                    } catch { try { File.Delete(tmp); } catch { } throw; }
                }
                // Without this, the next call would see its own write as an outside change and
                // read the file again.
                try { stand = File.GetLastWriteTimeUtc(datei); } catch { } // Kennung aktuell halten, damit nicht neu gelesen wird
            }
        }
    }

}
