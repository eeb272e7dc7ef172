// BRAVITIX — das Dateiprogramm dieses Rechners. Kennt keinen UI-
// Rahmen, liest FluentFTP/SSH.NET nicht.
namespace BraviTix.Kern;

public static class Lokal
{
    /// <summary>
    /// Falls back to the root of the system drive, or "/" when that has no root, so the browser
    /// always gets a starting path.
    /// </summary>
    public static string Start() {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Directory.Exists(home)
            ? home
            : (Path.GetPathRoot(Environment.SystemDirectory) ?? "/");
    }

    /// <summary>
    /// A missing time (DateTime.MinValue) becomes an empty string, so drive rows carry no date;
    /// links, rights and owner are always blank for local entries.
    /// </summary>
    private static object Eintrag(string name, string voll, bool ordner,
                                  long groesse, DateTime geaendert, string art = "") => new {
        name, pfad = voll, ordner, link = false, groesse,
        geaendert = geaendert == DateTime.MinValue ? "" : geaendert.ToString("yyyy-MM-ddTHH:mm:ss"),
        art, rechte = "", besitzer = ""
    };

    /// <summary>Lokale Liste im UI-Format; leerer Pfad = Laufwerke
    /// (Windows) bzw. Start-Ziele (Mac/Linux).</summary>
    public static object Liste(string pfad, bool versteckte) {
        // A blank or whitespace-only path means the top level: drives on Windows, otherwise Home,
        // each folder under /Volumes and "/".
        if (pfad.Trim() == "") {
            var laufwerke = new List<object>();
            if (OperatingSystem.IsWindows()) {
                foreach (var d in DriveInfo.GetDrives()) {
                    var name = d.Name.TrimEnd('\\');
                    // Reading the label of a drive that is not ready can throw, so failures keep
                    // the bare drive name.
                    try { if (d.IsReady && d.VolumeLabel != "") name = d.VolumeLabel + " (" + d.Name.TrimEnd('\\') + ")"; } catch { }
                    try { if (d.IsReady) _ = d.AvailableFreeSpace; } catch { }
                    laufwerke.Add(Eintrag(name, d.Name, true, 0, DateTime.MinValue,
                        d.DriveType == DriveType.Network ? "Netzlaufwerk"
                      : d.DriveType == DriveType.Removable ? "Wechseldatenträger"
                      : d.DriveType == DriveType.CDRom ? "CD/DVD" : "Laufwerk"));
                }
            } else {
                laufwerke.Add(Eintrag("Home", Start(), true, 0, DateTime.MinValue, "Benutzerordner"));
                if (Directory.Exists("/Volumes"))
                    foreach (var v in Directory.GetDirectories("/Volumes"))
                        laufwerke.Add(Eintrag(Path.GetFileName(v), v, true, 0, DateTime.MinValue, "Volume"));
                laufwerke.Add(Eintrag("/", "/", true, 0, DateTime.MinValue, "Systemlaufwerk"));
            }
            return new { pfad = "", eltern = (string?)null, eintraege = laufwerke, sep = Path.DirectorySeparatorChar.ToString() };
        }

        var info = new DirectoryInfo(pfad);
        if (!info.Exists) throw new Exception("Diesen Ordner gibt es nicht (mehr): " + pfad);
        var objs = new List<(bool ordner, string name, object eintrag)>();
        // Inaccessible entries are skipped instead of aborting the listing; AttributesToSkip None
        // lets hidden and system items through so the flag below decides.
        foreach (var fsi in info.EnumerateFileSystemInfos("*", new EnumerationOptions {
            IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None
        })) {
            try {
                // Hidden or system attributes and Unix dot names count as hidden alike.
                if (!versteckte && ((fsi.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0
                                    || fsi.Name.StartsWith('.')))
                    continue;
                var istOrdner = fsi is DirectoryInfo;
                objs.Add((istOrdner, fsi.Name,
                    Eintrag(fsi.Name, fsi.FullName, istOrdner, istOrdner ? 0 : ((FileInfo)fsi).Length, fsi.LastWriteTime)));
            } catch { }
        }
        // Folders come before files, each group sorted by name ignoring case in the current
        // culture.
        var list = objs
            .OrderByDescending(x => x.ordner)
            .ThenBy(x => x.name, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => x.eintrag).ToArray();
        // At a Windows drive root the parent is "", which leads back to the drive list; on other
        // systems the root has no parent (null).
        string? eltern = info.Parent?.FullName ?? (OperatingSystem.IsWindows() ? "" : null);
        return new { pfad = info.FullName, eltern, eintraege = list, sep = Path.DirectorySeparatorChar.ToString() };
    }

    private static void Pruefen(string name) {
        // Blank names and characters invalid in file names are rejected; with those gone
        // Path.Combine stays inside the given folder.
        if (name.Trim() == "" || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new Exception("Dieser Name enthält Zeichen, die nicht erlaubt sind.");
    }

    public static void OrdnerNeu(string ordner, string name) {
        Pruefen(name);
        var ziel = Path.Combine(ordner, name);
        if (Directory.Exists(ziel) || File.Exists(ziel)) throw new Exception("Das gibt es hier schon: " + name);
        Directory.CreateDirectory(ziel);
    }

    public static void Umbenennen(string alt, string neuName) {
        Pruefen(neuName);
        // Trailing separators are trimmed first, otherwise GetDirectoryName of "C:\a\" would
        // return "C:\a" and the new name would land inside the item itself.
        var ziel = Path.Combine(Path.GetDirectoryName(alt.TrimEnd('/', '\\')) ?? "", neuName);
        // Only the letter case changes: on Windows the check would find the item itself.
        if (!string.Equals(ziel, alt.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase)
            && (Directory.Exists(ziel) || File.Exists(ziel))) throw new Exception("Das gibt es hier schon: " + neuName);
        // A path that is not a folder is moved as a file, so a missing source fails in File.Move.
        if (Directory.Exists(alt)) Directory.Move(alt, ziel);
        else File.Move(alt, ziel);
    }
}
