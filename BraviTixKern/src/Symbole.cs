/*
 * Keeps a "Symbole" folder under the given data folder, where each subfolder is a category and the
 * image files in it are its symbols. The first construction, detected by a missing marker file,
 * deletes empty folders with older default names, unpacks the embedded template archive and then
 * writes the marker, swallowing any failure. Voll turns relative paths into absolute ones and
 * accepts only paths inside the root, while Name cleans the user-given category names used by the
 * category methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace BraviTix.Kern
{
    /// <summary>
    /// Die Symbol-Bibliotheken (Server, Laufwerk mit Pfeilen, Papierkorb, ...).
    /// Jeder Unterordner im Ordner "Symbole" ist eine Kategorie, die Bilder darin sind ihre Symbole.
    /// </summary>
    public sealed class Symbole
    {
        public readonly string Wurzel;
        /// <summary>
        /// Folder names removed on first setup, but only if they are empty.
        /// </summary>
        private static readonly string[] Alt = { "Server", "Webseiten", "Datenbanken", "Geräte", "Menü" };
        /// <summary>
        /// Once this file exists, the constructor skips the whole setup.
        /// </summary>
        private const string Merker = ".vorlage-1";

        public Symbole(string daten)
        {
            Wurzel = Path.Combine(daten, "Symbole");
            Directory.CreateDirectory(Wurzel);
            if (!File.Exists(Path.Combine(Wurzel, Merker)))
            {
                foreach (var a in Alt)
                {
                    try
                    {
                        var d = Path.Combine(Wurzel, a);
                        // Checking for emptiness keeps user files, and the per-folder catch lets
                        // one failing folder not stop the others.
                        if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
                    }
                    catch
                    {
                    }
                }
                try
                {
                    Vorlage();
                    // The marker is written only after Vorlage returns, so if extraction throws,
                    // setup is tried again on the next construction.
                    File.WriteAllText(Path.Combine(Wurzel, Merker), DateTime.Now.ToString("s"));
                }
                catch
                {
                }
            }
        }

        /// <summary>Legt die mitgelieferten Vorlagen an. Was fehlt, wird wieder angelegt, vorhandene Dateien bleiben unangetastet. Gibt die Zahl der neuen Symbole zurück.</summary>
        public int Vorlage()
        {
            using var strom = typeof(Symbole).Assembly.GetManifestResourceStream("symbole.zip");
            // Without the embedded resource nothing is extracted and 0 is returned.
            if (strom == null) return 0;
            using var archiv = new ZipArchive(strom);
            var neu = 0;
            foreach (var e in archiv.Entries)
            {
                // Entries ending in '/' are folder entries and have no content to copy.
                if (e.FullName.EndsWith('/')) continue;
                var ziel = Voll(e.FullName);
                // Entries that would land outside the root are skipped, and existing files are
                // kept, so deleted templates come back on the next call while changed ones stay.
                if (ziel == null || File.Exists(ziel)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                using (var aus = e.Open()) using (var f = File.Create(ziel)) aus.CopyTo(f);
                // Non-image entries are still extracted but not counted.
                if (Endungen.Contains(Path.GetExtension(ziel).ToLowerInvariant())) neu++;
            }
            return neu;
        }

        public static readonly string[] Endungen = { ".png", ".svg", ".ico", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };

        private static string Name(string n)
        {
            n = (n ?? "").Trim();
            // Separators and invalid characters are removed so a name cannot point into another
            // folder.
            foreach (var c in Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':' })) n = n.Replace(c.ToString(), "");
            if (n is "" or "." or "..") throw new Exception("Bitte einen gültigen Namen eingeben.");
            // Names are cut to 60 characters, so two long names with the same first 60 characters
            // give the same category.
            return n.Length > 60 ? n[..60] : n;
        }

        public string? Voll(string rel)
        {
            if (string.IsNullOrWhiteSpace(rel)) return null;
            // Leading slashes are trimmed so the path stays relative to the root, and GetFullPath
            // resolves "..", so "a/../../x" ends up outside the root.
            var p = Path.GetFullPath(Path.Combine(Wurzel, rel.Replace('\\', '/').TrimStart('/')));
            // Requiring root plus separator rejects the root itself and sibling folders such as
            // "Symbole2", which would pass a bare prefix check.
            return p.StartsWith(Path.GetFullPath(Wurzel) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? p : null;
        }

        public object Liste()
        {
            Directory.CreateDirectory(Wurzel);
            // Only files directly inside each category are listed; datei is "category/file", the
            // form Voll accepts.
            return Directory.GetDirectories(Wurzel).OrderBy(d => Path.GetFileName(d), StringComparer.CurrentCultureIgnoreCase).Select(d => new
            {
                name = Path.GetFileName(d),
                symbole = Directory.GetFiles(d).Where(f => Endungen.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => Path.GetFileName(f), StringComparer.CurrentCultureIgnoreCase)
                    .Select(f => new { name = Path.GetFileNameWithoutExtension(f), datei = Path.GetFileName(d) + "/" + Path.GetFileName(f) }).ToArray()
            }).ToArray();
        }

        public void KategorieNeu(string name)
        {
            var p = Path.Combine(Wurzel, Name(name));
            if (Directory.Exists(p)) throw new Exception("Diese Kategorie gibt es schon.");
            Directory.CreateDirectory(p);
        }

        public void KategorieUmbenennen(string alt, string neu)
        {
            var a = Path.Combine(Wurzel, Name(alt));
            var b = Path.Combine(Wurzel, Name(neu));
            if (!Directory.Exists(a)) throw new Exception("Die Kategorie gibt es nicht mehr.");
            // A target name that differs only in case counts as the same category and is allowed.
            if (Directory.Exists(b) && !string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) throw new Exception("Diese Kategorie gibt es schon.");
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            {
                // A case-only rename goes through a temporary name, so source and target of a move
                // are never the same folder on a case-insensitive file system.
                var t = a + ".umb";
                Directory.Move(a, t);
                Directory.Move(t, b);
            }
            else Directory.Move(a, b);
        }

        public void KategorieLoeschen(string name)
        {
            var p = Path.Combine(Wurzel, Name(name));
            // Deletes recursively, and a missing category is no error.
            if (Directory.Exists(p)) Directory.Delete(p, true);
        }

        /// <summary>Kopiert Bilder in eine Kategorie. Gibt die Zahl der übernommenen zurück.</summary>
        public int Hinzufuegen(string kat, IEnumerable<string> pfade)
        {
            var d = Path.Combine(Wurzel, Name(kat));
            Directory.CreateDirectory(d);
            var n = 0;
            foreach (var p in pfade)
            {
                if (!File.Exists(p) || !Endungen.Contains(Path.GetExtension(p).ToLowerInvariant())) continue;
                // Files over 5 MiB (5 × 1024 × 1024 bytes) are skipped.
                if (new FileInfo(p).Length > 5_242_880L) continue;
                var ziel = Path.Combine(d, Path.GetFileName(p));
                // Existing names get a number: with "logo.png" taken, the copy becomes "logo
                // 2.png", then "logo 3.png".
                for (var z = 2; File.Exists(ziel); z++) ziel = Path.Combine(d, Path.GetFileNameWithoutExtension(p) + " " + z + Path.GetExtension(p));
                File.Copy(p, ziel);
                n++;
            }
            return n;
        }

        /// <summary>Übernimmt einen ganzen Ordner: der Ordner wird zur Kategorie, Unterordner sind ebenfalls Kategorien.</summary>
        public int OrdnerUebernehmen(string ordner)
        {
            if (!Directory.Exists(ordner)) throw new Exception("Der Ordner ist nicht da.");
            // Trailing separators are trimmed so GetFileName does not return an empty name, and
            // the folder's own files go into a category named after it.
            var n = Hinzufuegen(Path.GetFileName(ordner.TrimEnd('/', '\\')), Directory.GetFiles(ordner));
            // Each direct subfolder becomes one category holding the files of its whole subtree,
            // so deeper folders are flattened.
            foreach (var u in Directory.GetDirectories(ordner)) n += Hinzufuegen(Path.GetFileName(u), Directory.GetFiles(u, "*", SearchOption.AllDirectories));
            return n;
        }

        public void Entfernen(string rel)
        {
            var p = Voll(rel);
            // Paths outside the root or missing files are silently ignored.
            if (p != null && File.Exists(p)) File.Delete(p);
        }

        /// <summary>
        /// Unknown extensions map to application/octet-stream.
        /// </summary>
        public static string Typ(string pfad) => Path.GetExtension(pfad).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".svg" => "image/svg+xml",
            ".ico" => "image/x-icon",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => "application/octet-stream"
        };
    }
}
