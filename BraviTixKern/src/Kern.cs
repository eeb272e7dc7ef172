using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Renci.SshNet;

namespace BraviTix.Kern;

/// <summary>
/// Ein Eintrag im Ordner des Servers. <paramref name="Besitzer"/> und
/// <paramref name="Gruppe"/> sind je nach Protokoll die Namen oder die Nummern.
/// </summary>
public sealed record FernEintrag(string Name, string Voll, bool Ordner, bool Link, long Groesse, DateTime Geaendert,
    string Rechte, string Besitzer, string Gruppe);

/// <summary>Rechte als <c>ls -l</c>-Text (<c>drwx--x--x</c>).</summary>
internal static class RechteText
{
    public static string Aus(bool ordner, bool link, bool[] b)
    {
        var s = new StringBuilder(ordner ? "d" : link ? "l" : "-");
        const string z = "rwxrwxrwx";
        for (int i = 0; i < 9; i++) s.Append(b[i] ? z[i] : '-');
        return s.ToString();
    }
}

internal sealed class FernSftp : IFern
{
    private readonly SftpClient s;
    public FernSftp(SftpClient s) => this.s = s;

    public string Arbeitsordner => s.WorkingDirectory;

    private FernEintrag Wandeln(Renci.SshNet.Sftp.ISftpFile f)
    {
        bool ordner = f.IsDirectory;
        if (f.IsSymbolicLink)
        {
            try { ordner = s.Get(f.FullName).IsDirectory; } catch { }
        }
        var a = f.Attributes;
        // The type letter comes from the link itself, so a link to a folder shows "l" even though
        // the entry counts as a folder.
        string r = RechteText.Aus(f.IsDirectory, f.IsSymbolicLink,
            new[] { a.OwnerCanRead, a.OwnerCanWrite, a.OwnerCanExecute,
                    a.GroupCanRead, a.GroupCanWrite, a.GroupCanExecute,
                    a.OthersCanRead, a.OthersCanWrite, a.OthersCanExecute });
        return new FernEintrag(f.Name, f.FullName, ordner, f.IsSymbolicLink,
            ordner ? 0 : f.Length, f.LastWriteTime, r, f.UserId.ToString(), f.GroupId.ToString());
    }

    public FernEintrag Info(string pfad) => Wandeln(s.Get(pfad));

    public IEnumerable<FernEintrag> Liste(string pfad) =>
        s.ListDirectory(pfad, null).Where(f => f.Name != "." && f.Name != "..").Select(Wandeln).ToList();

    public bool Existiert(string pfad) => s.Exists(pfad);
    public void OrdnerNeu(string pfad) => s.CreateDirectory(pfad);
    public void Umbenennen(string alt, string neu) => s.RenameFile(alt, neu);
    public void Rechte(string pfad, short modus) => s.ChangePermissions(pfad, modus);
    public void DateiLoeschen(string pfad) => s.DeleteFile(pfad);
    public void OrdnerLoeschen(string pfad) => s.DeleteDirectory(pfad);

    public void Hoch(Stream ein, string ziel, Action<long> fortschritt, CancellationToken t)
    {
        // FileMode.Create overwrites an existing target file.
        using var zu = s.Open(ziel, FileMode.Create, FileAccess.Write);
        byte[] puffer = new byte[65536]; int n;
        while ((n = ein.Read(puffer, 0, puffer.Length)) > 0)
        {
            // Cancellation is checked after each block is read, so at most one more 64 KiB block
            // is read before stopping.
            t.ThrowIfCancellationRequested();
            zu.Write(puffer, 0, n); fortschritt(n);
        }
    }

    public void Runter(string quelle, Stream aus, Action<long> fortschritt, CancellationToken t)
    {
        using var von = s.OpenRead(quelle);
        byte[] puffer = new byte[65536]; int n;
        while ((n = von.Read(puffer, 0, puffer.Length)) > 0)
        {
            t.ThrowIfCancellationRequested();
            aus.Write(puffer, 0, n); fortschritt(n);
        }
    }

    public void Dispose() { try { s.Dispose(); } catch { } }
}

internal sealed class FernFtp : IFern
{
    private readonly FluentFTP.AsyncFtpClient c;
    private string arbeit = "/";

    private FernFtp(FluentFTP.AsyncFtpClient c) => this.c = c;

    public string Arbeitsordner => arbeit;

    /// <summary>
    /// Runs the async FluentFTP calls synchronously so that this class fits the blocking interface,
    /// which the SFTP side also uses.
    /// </summary>
    private static T W<T>(System.Threading.Tasks.Task<T> t) => t.GetAwaiter().GetResult();
    private static void W(System.Threading.Tasks.Task t) => t.GetAwaiter().GetResult();

    /// <summary>
    /// Baut die FTP-Verbindung auf. Ein gemerkter Fingerabdruck muss passen; ein gültiges
    /// Zertifikat wird angenommen, sonst wird mit <paramref name="zertifikatOk"/> gefragt.
    /// </summary>
    public static FernFtp Verbinden(Zugang z, string protokoll, Func<string, string, bool> zertifikatOk,
                                    out string neuerFingerabdruck)
    {
        // Without a set port, implicit FTPS uses 990 and every other mode uses 21.
        int port = z.Port > 0 ? z.Port : protokoll == "ftpsi" ? 990 : 21;
        FluentFTP.FtpConfig cfg = new()
        {
            EncryptionMode = protokoll switch
            {
                "ftps" => FluentFTP.FtpEncryptionMode.Explicit,
                "ftpsi" => FluentFTP.FtpEncryptionMode.Implicit,
                _ => FluentFTP.FtpEncryptionMode.None,
            },
            ConnectTimeout = 20000, ReadTimeout = 60000,
            DataConnectionConnectTimeout = 20000, DataConnectionReadTimeout = 60000,
            RetryAttempts = 1,
        };
        // A blank user name logs in as "anonymous".
        var c = new FluentFTP.AsyncFtpClient(z.Host.Trim(), z.Benutzer.Trim() == "" ? "anonymous" : z.Benutzer.Trim(),
                                             z.Passwort, port, cfg);
        string? neu = null;
        c.ValidateCertificate += (_, e) =>
        {
            // The fingerprint is "SHA256:" plus the unpadded Base64 of the hash over the raw
            // certificate bytes, so it can be compared directly with the stored value.
            string fp = "SHA256:" + Convert.ToBase64String(
                SHA256.HashData(e.Certificate.GetRawCertData())).TrimEnd('=');
            // A certificate trusted earlier in this session is taken again without asking, such as
            // when FluentFTP reconnects after a cancelled transfer.
            if (fp == neu) { e.Accept = true; return; }
            // Once a fingerprint is remembered, only that exact certificate is accepted, whatever
            // the policy result, so a changed certificate fails the TLS handshake instead of
            // prompting again.
            if (z.Fingerabdruck != "") { e.Accept = fp == z.Fingerabdruck; return; }
            // A certificate without policy errors is accepted silently, but its fingerprint is
            // still passed out so the caller can remember it.
            if (e.PolicyErrors == System.Net.Security.SslPolicyErrors.None) { e.Accept = true; neu = fp; return; }
            e.Accept = zertifikatOk(fp, "TLS-Zertifikat (" + e.Certificate.Subject + ")");
            if (e.Accept) neu = fp;
        };
        try { W(c.Connect()); }
        catch (FluentFTP.Exceptions.FtpAuthenticationException)
        {
            c.Dispose();
            // A rejected login with no password gives the code word PASSWORT_FEHLT instead of a
            // message, so the caller can ask for a password and try again.
            throw new Exception(z.Passwort == "" ? "PASSWORT_FEHLT"
                : "Anmeldung abgelehnt: Benutzername oder Passwort stimmt nicht.");
        }
        catch (System.Security.Authentication.AuthenticationException)
        {
            c.Dispose();
            throw new Exception("Die verschlüsselte Verbindung wurde abgelehnt. Entweder wurde dem Zertifikat nicht " +
                                "vertraut, oder es hat sich geändert. Unter Verbindung bearbeiten kannst du den " +
                                "gemerkten Fingerabdruck vergessen.");
        }
        catch (System.Net.Sockets.SocketException e)
        {
            c.Dispose();
            throw new Exception("Der Server " + z.Host + " ist nicht erreichbar (" + e.Message + ").");
        }
        catch (TimeoutException)
        {
            c.Dispose();
            throw new Exception("Zeitüberschreitung: Der Server " + z.Host + " antwortet nicht.");
        }
        catch
        {
            c.Dispose();
            throw;
        }
        // Stays null when no certificate was checked, such as plain FTP or a fingerprint that was
        // already stored and matched.
        neuerFingerabdruck = neu!;
        var f = new FernFtp(c);
        // The server's working folder is optional; if it is missing or empty, the root is used.
        try { f.arbeit = W(c.GetWorkingDirectory()); } catch { }
        if (string.IsNullOrEmpty(f.arbeit)) f.arbeit = "/";
        return f;
    }

    private FernEintrag Wandeln(FluentFTP.FtpListItem i)
    {
        bool ordner = i.Type == FluentFTP.FtpObjectType.Directory;
        bool link = i.Type == FluentFTP.FtpObjectType.Link;
        if (link && i.LinkObject != null) ordner = i.LinkObject.Type == FluentFTP.FtpObjectType.Directory;
        string rechte;
        if (i.Chmod > 0)
        {
            int m = i.Chmod;
            bool[] b = new bool[9];
            // Only the last three digits are read, one per owner, group and others, taken as octal
            // digits; for example Chmod 755 gives "755", so 7 becomes rwx and each 5 becomes r-x.
            // Values with fewer digits are padded with zeros first.
            string o = m.ToString().PadLeft(3, '0')[^3..];
            for (int k = 0; k < 3; k++)
            {
                int v = o[k] - '0';
                b[k * 3] = (v & 4) != 0; b[k * 3 + 1] = (v & 2) != 0; b[k * 3 + 2] = (v & 1) != 0;
            }
            // As with SFTP, the letter follows the entry's own type, so a link shows "l" even when
            // it points to a folder.
            rechte = RechteText.Aus(i.Type == FluentFTP.FtpObjectType.Directory, link, b);
        }
        else rechte = "";
        // Servers that give no date get the current time instead of DateTime.MinValue.
        DateTime ge = i.Modified == DateTime.MinValue ? DateTime.Now : i.Modified;
        return new FernEintrag(i.Name, i.FullName, ordner, link, ordner ? 0 : Math.Max(0, i.Size),
                               ge, rechte, i.RawOwner ?? "", i.RawGroup ?? "");
    }

    public FernEintrag Info(string pfad)
    {
        // FTP gives no entry for the folder itself, so folders get a made-up entry named after
        // their last path segment.
        if (pfad == "/" || W(c.DirectoryExists(pfad)))
            return new FernEintrag(pfad.TrimEnd('/').Split('/').Last(), pfad, true, false, 0, DateTime.Now, "", "", "");
        var it = W(c.GetObjectInfo(pfad))
                 ?? throw new FluentFTP.Exceptions.FtpException("Diese Datei oder diesen Ordner gibt es auf dem Server nicht (mehr).");
        return Wandeln(it);
    }

    public IEnumerable<FernEintrag> Liste(string pfad)
    {
        // Checked first so that a missing folder raises an error instead of returning an empty
        // list.
        if (!W(c.DirectoryExists(pfad)))
            throw new Exception("Diese Datei oder diesen Ordner gibt es auf dem Server nicht (mehr).");
        FluentFTP.FtpListItem[] roh = W(c.GetListing(pfad, FluentFTP.FtpListOption.AllFiles));
        return roh.Where(i => i.Name != "." && i.Name != "..").Select(Wandeln).ToList();
    }

    public bool Existiert(string pfad) => W(c.FileExists(pfad)) || W(c.DirectoryExists(pfad));
    public void OrdnerNeu(string pfad)
    {
        // CreateDirectory with true also creates missing parent folders, and a false result is
        // turned into an error.
        if (!W(c.CreateDirectory(pfad, true)))
            throw new Exception("Der Ordner ließ sich nicht anlegen.");
    }
    public void Umbenennen(string alt, string neu) => W(c.Rename(alt, neu));
    public void Rechte(string pfad, short modus)
    {
        try { W(c.SetFilePermissions(pfad, modus)); }
        catch (Exception e) { throw new Exception("Der FTP-Server erlaubt das Ändern der Rechte nicht (" + e.Message + ")."); }
    }
    public void DateiLoeschen(string pfad) => W(c.DeleteFile(pfad));
    public void OrdnerLoeschen(string pfad) => W(c.DeleteDirectory(pfad, FluentFTP.FtpListOption.AllFiles));

    public void Hoch(Stream ein, string ziel, Action<long> fortschritt, CancellationToken t)
    {
        // Existing files are overwritten, matching the SFTP side.
        if (W(c.UploadStream(ein, ziel, FluentFTP.FtpRemoteExists.Overwrite, false,
                new Melder(fortschritt), t)) == FluentFTP.FtpStatus.Failed)
            throw new Exception("Das Hochladen ist fehlgeschlagen.");
    }

    public void Runter(string quelle, Stream aus, Action<long> fortschritt, CancellationToken t)
    {
        if (!W(c.DownloadStream(aus, quelle, progress: new Melder(fortschritt), token: t,
                                restartPosition: 0)))
            throw new Exception("Das Herunterladen ist fehlgeschlagen.");
    }

    private sealed class Melder : IProgress<FluentFTP.FtpProgress>
    {
        private readonly Action<long> f;
        private long bisher;
        public Melder(Action<long> f) => this.f = f;
        public void Report(FluentFTP.FtpProgress p)
        {
            // FluentFTP reports running totals, while the callback expects the bytes added since
            // the last report, so only the growth is forwarded.
            long d = p.TransferredBytes - bisher;
            if (d > 0) { bisher = p.TransferredBytes; f(d); }
        }
    }

    public void Dispose() { try { c.Dispose(); } catch { } }
}

public sealed class ImportEintrag
{
    public string Name = "", Host = "", Benutzer = "", Protokoll = "sftp";
    public int Port;
    public string Schluessel = "";
    public string Passwort = "";
    public string Startordner = "";
    public List<string> Ordner = new();
}
