/*
 * Manages one remote connection. For SSH it holds a client with an interactive shell plus a second
 * SFTP connection for files; for FTP/FTPS it holds only a file connection. Verbinden checks the
 * input, loads the key, builds the connection settings and checks the host key through
 * HostSchluessel, which asks hostFragen on first contact. A background thread then forwards shell
 * output through melden, and a failed SFTP connection is recorded in SftpFehler while the terminal
 * keeps working. File operations go through S, which throws when no file connection exists.
 * Uploads and downloads run as background tasks that take one shared one-slot semaphore, can be
 * cancelled by id and report throttled progress through melden.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BraviTix.Kern.Protokolle;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace BraviTix.Kern;

/// <summary>Eine offene Verbindung: ein Terminal (ssh) und ein Bildschirm (sftp).</summary>
public sealed class Sitzung : IDisposable
{
    /// <summary>
    /// Identifies this session in every payload sent through melden ("term", "getrennt" and
    /// "transfer").
    /// </summary>
    public readonly string Id;
    /// <summary>
    /// Stays null until a file connection succeeds, and is set back to null when SFTP fails or
    /// Aufraeumen runs; S then throws.
    /// </summary>
    public IFern? Fern { get; private set; }         // Sftp oder Ftp
    private readonly Zugang zugang;
    /// <summary>
    /// Receives an event name and an anonymous payload; it is called from the reader thread and
    /// from transfer tasks, not only from the caller's thread.
    /// </summary>
    private readonly Action<string, object> melden;
    /// <summary>
    /// Called with host, fingerprint and key type; the bool result of its task decides whether an
    /// unknown host key is accepted.
    /// </summary>
    private readonly Func<string, string, string, Task<bool>> hostFragen;
    private SshClient? ssh;
    private ShellStream? shell;
    public string? SftpFehler { get; private set; }
    public bool HatTerminal => shell != null;        // Terminal nur im SSH-Fall

    /// <summary>
    /// Set by HostSchluessel when a known fingerprint does not match; Verbinden checks it to choose
    /// the changed-key warning.
    /// </summary>
    private string? falscherSchluessel;
    /// <summary>
    /// Fingerprint accepted or newly seen in this session. HostSchluessel prefers it over the
    /// stored one, so the SFTP connection opened after SSH compares against it instead of prompting
    /// a second time.
    /// </summary>
    public string? NeuerFingerabdruck { get; private set; }
    /// <summary>
    /// Volatile because Dispose writes it on the caller's thread while the reader thread polls it
    /// in its loop.
    /// </summary>
    private volatile bool zu;

    public Sitzung(
        string id, Zugang z, Action<string, object> melden,
        Func<string, string, string, Task<bool>> hostFragen
    )
    {
        Id = id; zugang = z; this.melden = melden; this.hostFragen = hostFragen;
    }

    /// <summary>
    /// Trims whitespace and surrounding quotes from the key path, so a pasted quoted path still
    /// works. It returns null when no path is set and throws if the file is missing.
    /// </summary>
    private PrivateKeyFile? Schluessel()
    {
        var pfad = zugang.Schluessel.Trim().Trim('"');
        if (pfad == "") return null;
        if (!File.Exists(pfad)) throw new Exception($"Schlüsseldatei nicht gefunden: {pfad}");
        try
        {
            // The passphrase is passed only when one is entered, so an unencrypted key loads
            // without one.
            return zugang.Passphrase == ""
                ? new PrivateKeyFile(pfad)
                : new PrivateKeyFile(pfad, zugang.Passphrase);
        }
        catch (Exception ex) when (
            ex is SshPassPhraseNullOrEmptyException
            || ex.Message.Contains("passphrase", StringComparison.OrdinalIgnoreCase)
        )
        {
            // A fixed marker text rather than a user message, so the caller can tell a missing or
            // wrong passphrase apart from other errors.
            throw new Exception("PASSPHRASE_FEHLT");
        }
        catch (Exception ex)
        {
            // Any other read failure is rewrapped with the library message and the key formats
            // that are supported.
            throw new Exception(
                $"Die Schlüsseldatei lässt sich nicht lesen ({ex.Message}). "
                + "Unterstützt werden PuTTY-Schlüssel (.ppk) und OpenSSH-Schlüssel."
            );
        }
    }

    /// <summary>
    /// Authentication methods are tried in list order: the key first, then the plain password, then
    /// keyboard-interactive with the same password. The "none" method is used only when there is
    /// neither a key nor a password. A port of zero or less becomes 22.
    /// </summary>
    private ConnectionInfo Info(PrivateKeyFile? k)
    {
        var benutzer = zugang.Benutzer.Trim();
        var methoden = new List<AuthenticationMethod>();
        if (k != null)
        {
            methoden.Add(new PrivateKeyAuthenticationMethod(benutzer, k));
        }
        if (zugang.Passwort != "")
        {
            // Viele Server wollen "Passwort" über den Anmeldedialog, nicht als Klartext-Befehl.
            var dialog = new KeyboardInteractiveAuthenticationMethod(benutzer);
            // Answers every prompt with the stored password, whatever the server asks.
            dialog.AuthenticationPrompt += (_, e) =>
            {
                foreach (var frage in e.Prompts)
                {
                    frage.Response = zugang.Passwort;
                }
            };
            methoden.Add(new PasswordAuthenticationMethod(benutzer, zugang.Passwort));
            methoden.Add(dialog);
        }
        // Without this fallback the list would be empty when neither a key nor a password is set.
        if (methoden.Count == 0)
        {
            methoden.Add(new NoneAuthenticationMethod(benutzer));
        }

        // A fresh settings object is built on each call, so SSH and SFTP each get their own object
        // with a 20-second timeout and UTF-8.
        return new ConnectionInfo(
            zugang.Host.Trim(),
            zugang.Port <= 0 ? 22 : zugang.Port,
            benutzer,
            methoden.ToArray()
        )
        {
            Timeout = TimeSpan.FromSeconds(20),
            Encoding = Encoding.UTF8,
        };
    }

    private void HostSchluessel(object? s, HostKeyEventArgs e)
    {
        // Fingerprints are compared as strings in the "SHA256:" plus library-fingerprint form, so
        // a stored value must have exactly this form.
        var fp = $"SHA256:{e.FingerPrintSHA256}";
        var erwartet = NeuerFingerabdruck ?? zugang.Fingerabdruck;
        // When a fingerprint is known, only an exact match is trusted and a mismatch is recorded
        // for the error message; no prompt is shown.
        if (erwartet != "")
        {
            e.CanTrust = fp == erwartet;
            if (!e.CanTrust)
            {
                falscherSchluessel = fp;
            }
            return;
        }
        // Erster Kontakt: fragen und bei Zustimmung merken.
        bool einig = false;
        // Blocks the library's connect thread for up to three minutes while waiting for the
        // answer; a timeout or an exception counts as refusal.
        try
        {
            var t = hostFragen(zugang.Host, fp, e.HostKeyName);
            einig = t.Wait(TimeSpan.FromMinutes(3)) && t.Result;
        }
        catch
        {
            einig = false;
        }
        e.CanTrust = einig;
        // Remembering the key lets the second connection's call of this handler match without
        // asking again.
        if (einig) NeuerFingerabdruck = fp;
    }

    /// <summary>
    /// Order matters here: host check, then FTP or SSH, username, key, SSH connect, shell and
    /// reader thread, and last the optional SFTP connection. spalten and zeilen give the initial
    /// terminal size.
    /// </summary>
    public void Verbinden(int spalten, int zeilen)
    {
        if (zugang.Host.Trim() == "")
        {
            throw new Exception("Bitte eine Server-Adresse eintragen.");
        }

        // FTP und FTPS: Terminal gibt es dort nicht, nur den Bildschirm.
        if (zugang.IstFtp)
        {
            // The FTP callback wraps the async hostFragen in the same blocking three-minute wait.
            // The fingerprint it reports is kept only when it differs from the stored one.
            Fern = FernFtp.Verbinden(
                zugang,
                zugang.Protokoll,
                (fp, art) =>
                {
                    try
                    {
                        var t = hostFragen(zugang.Host, fp, art);
                        return t.Wait(TimeSpan.FromMinutes(3)) && t.Result;
                    }
                    catch
                    {
                        return false;
                    }
                },
                out var neu
            );
            if (neu != null && neu != zugang.Fingerabdruck)
            {
                NeuerFingerabdruck = neu;
            }
            return;
        }

        // A username is required only for SSH, so this check comes after the FTP branch has
        // returned.
        if (zugang.Benutzer.Trim() == "")
        {
            throw new Exception("Bitte einen Benutzernamen eintragen.");
        }

        var key = Schluessel();
        ssh = new SshClient(Info(key)) { KeepAliveInterval = TimeSpan.FromSeconds(30) };
        // Attached before Connect because the host key is checked during the connection handshake.
        ssh.HostKeyReceived += HostSchluessel;
        try
        {
            ssh.Connect();
        }
        catch (SshAuthenticationException)
        {
            // Each failure branch disposes the partly built clients before throwing, so no
            // half-open client stays in the fields.
            Aufraeumen();
            // With a key the key was refused. With neither key nor password the "PASSWORT_FEHLT"
            // marker lets the caller ask for a password. Otherwise the username or password was
            // wrong.
            throw new Exception(
                key != null
                    ? "Anmeldung abgelehnt: Der Server nimmt diesen Schlüssel für den Benutzer nicht an."
                    : zugang.Passwort == ""
                        ? "PASSWORT_FEHLT"
                        : "Anmeldung abgelehnt: Benutzername oder Passwort stimmt nicht."
            );
        }
        catch (SshConnectionException ex)
            when (falscherSchluessel != null)
        {
            // Catch filters are tested in order, so a refused changed key gets this warning before
            // the general untrusted-server clause below.
            Aufraeumen();
            throw new Exception(
                "WARNUNG: Der Server meldet sich mit einem anderen Schlüssel als bisher "
                    + $"({falscherSchluessel}). Aus Sicherheitsgründen wird nicht verbunden. "
                    + "Wurde der Server neu eingerichtet, unter Verbindung bearbeiten den Fingerabdruck vergessen.",
                ex
            );
        }
        catch (SshConnectionException ex)
            when (
                ex.Message.Contains("Key exchange negotiation failed")
                || ex.Message.Contains("Host key could not be verified")
                || ex.Message.Contains("not trusted", StringComparison.OrdinalIgnoreCase)
            )
        {
            // Other host-key refusals, such as the user declining, are recognised only by the
            // library's message text.
            Aufraeumen();
            throw new Exception("Verbindung abgebrochen: Dem Server wurde nicht vertraut.");
        }
        catch (SocketException ex)
        {
            Aufraeumen();
            throw new Exception($"Der Server {zugang.Host} ist nicht erreichbar ({ex.Message}).");
        }
        catch (SshOperationTimeoutException)
        {
            Aufraeumen();
            throw new Exception($"Zeitüberschreitung: Der Server {zugang.Host} antwortet nicht.");
        }

        // Terminal: Ausgaben laufen über einen PTY des SSH-Protos (nicht mit telnet verwechseln).
        var modi = new Dictionary<TerminalModes, uint>
        {
            [TerminalModes.ECHO] = 1,
            [TerminalModes.IUTF8] = 1,
        };
        // The size is clamped to at least 20×5, so a request of 10×3 becomes 20×5. Echo and UTF-8
        // input modes are switched on, and the buffer is 65536 bytes.
        shell = ssh.CreateShellStream(
            "xterm-256color",
            (uint)Math.Max(20, spalten),
            (uint)Math.Max(5, zeilen),
            0,
            0,
            65536,
            modi
        );
        // A background thread so it does not keep the process alive. It starts before SFTP
        // connects, so terminal output flows even if SFTP then fails.
        var leser = new Thread(Lesen) { IsBackground = true, Name = $"Terminal {Id}" };
        leser.Start();

        // Bildschirm: eigene Verbindung am selben Benutzer.
        try
        {
            // A separate connection with the same credentials and the same host key handler;
            // NeuerFingerabdruck from the SSH step avoids a second prompt.
            var sftp = new SftpClient(Info(key))
            {
                OperationTimeout = TimeSpan.FromSeconds(60),
                KeepAliveInterval = TimeSpan.FromSeconds(30),
            };
            sftp.HostKeyReceived += HostSchluessel;
            try
            {
                sftp.Connect();
            }
            catch
            {
                // Disposes the unconnected client before the outer catch turns the error into
                // SftpFehler.
                sftp.Dispose();
                throw;
            }
            Fern = new FernSftp(sftp);
        }
        catch (Exception ex)
        {
            // An SFTP failure does not end the session: the text is kept, and S reports it on
            // every file operation.
            SftpFehler =
                $"SFTP ist auf diesem Server nicht verfügbar ({ex.Message}). Das Terminal geht trotzdem.";
            Fern = null;
        }
    }

    /// <summary>
    /// Reads shell output in chunks of up to 32 KiB and sends each chunk as base64 in a "term"
    /// event. The loop ends on Dispose, on a read of zero or less, or on any exception.
    /// </summary>
    private void Lesen()
    {
        var p = new byte[32768];
        try
        {
            while (!zu && shell != null)
            {
                var n = shell.Read(p, 0, p.Length);
                if (n <= 0)
                {
                    break;
                }
                // Raw bytes are encoded, so a multibyte UTF-8 character can be split across two
                // consecutive events.
                melden("term", new { sitzung = Id, daten = Convert.ToBase64String(p, 0, n) });
            }
        }
        catch
        { /* Verbindung weg */
        }
        // A disconnect is reported only when the session was not closed on purpose through
        // Dispose.
        if (!zu)
        {
            melden("getrennt", new { sitzung = Id });
        }
    }

    /// <summary>
    /// Text is sent as UTF-8 and flushed at once; without a terminal (FTP, or not connected) the
    /// call does nothing.
    /// </summary>
    public void Eingabe(string text)
    {
        if (shell == null) return;
        var b = Encoding.UTF8.GetBytes(text);
        shell.Write(b, 0, b.Length);
        shell.Flush();
    }

    public void Groesse(int spalten, int zeilen)
    {
        try
        {
            // Uses the same minimum of 20×5 as at connect; errors such as a closed channel are
            // ignored.
            shell?.ChangeWindowSize((uint)Math.Max(20, spalten), (uint)Math.Max(5, zeilen), 0, 0);
        }
        catch { }
    }

    /// <summary>
    /// An FTP session counts as connected through Fern alone, because it has no SSH client.
    /// </summary>
    public bool Verbunden => ssh?.IsConnected == true || Fern != null;
    /// <summary>
    /// Every file operation goes through here, so a failed SFTP connection shows its recorded
    /// reason instead of a generic message.
    /// </summary>
    private IFern S => Fern ?? throw new Exception(SftpFehler ?? "Keine Datei-Verbindung.");

    /// <summary>Ordner zu Beginn: der gemerkte, sonst das Zuhause des Benutzers.</summary>
    public string Startordner(string wunsch)
    {
        // The trimmed wish is used only if it exists, and its resolved full path is returned. Any
        // error, or an empty wish, falls back to the server's working folder.
        var s = S;
        if (wunsch.Trim() != "")
        {
            try
            {
                if (s.Existiert(wunsch.Trim()))
                    return s.Info(wunsch.Trim()).Voll;
            }
            catch { }
        }
        return s.Arbeitsordner;
    }

    /// <summary>
    /// Examples: "/home/a/" gives "/home", "/home" gives "/", and a path without any slash also
    /// gives "/".
    /// </summary>
    public static string Eltern(string p)
    {
        var t = p.TrimEnd('/');
        var i = t.LastIndexOf('/');
        return i <= 0 ? "/" : t[..i];
    }

    /// <summary>
    /// Examples: ("/", "x") gives "//x" and then "/x"; ("/a/", "b") gives "/a/b". Every double
    /// slash in the result is collapsed.
    /// </summary>
    public static string Verbinde(string ordner, string name) =>
        (ordner.TrimEnd('/') + "/" + name).Replace("//", "/");

    /// <summary>
    /// An empty path means the working folder. Names starting with a dot are hidden unless
    /// versteckte is set. The parent is null only at "/".
    /// </summary>
    public object Liste(string pfad, bool versteckte)
    {
        var s = S;
        if (pfad.Trim() == "")
            pfad = s.Arbeitsordner;
        // FTP kennt keine Verweise und kein Ziel: Pfad so, wie er ist, weiterreichen.
        var voll = zugang.IstFtp ? Normal(pfad) : s.Info(pfad).Voll;
        // Folders come before files, then entries are sorted by name ignoring case in the current
        // culture. Times are formatted without a time zone.
        var eintraege = s
            .Liste(voll)
            .Where(f => versteckte || !f.Name.StartsWith('.'))
            .Select(f => new
            {
                name = f.Name,
                pfad = f.Voll,
                ordner = f.Ordner,
                link = f.Link,
                groesse = f.Groesse,
                geaendert = f.Geaendert.ToString("yyyy-MM-ddTHH:mm:ss"),
                rechte = f.Rechte,
                besitzer = f.Besitzer,
                gruppe = f.Gruppe,
            })
            .OrderByDescending(x => x.ordner)
            .ThenBy(x => x.name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        return new
        {
            pfad = voll,
            eltern = voll == "/" ? null : Eltern(voll),
            eintraege,
        };
    }

    /// <summary>
    /// Example: "a\\b/./../c" splits into a, b, ., .., c; "." is skipped and ".." removes b, giving
    /// "/a/c". A ".." at the root is ignored, and an empty input gives "/".
    /// </summary>
    private static string Normal(string p)
    {
        var teile = new List<string>();
        foreach (var t in p.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (t == ".") continue;
            if (t == "..")
            {
                if (teile.Count > 0)
                {
                    teile.RemoveAt(teile.Count - 1);
                }
                continue;
            }
            teile.Add(t);
        }
        return "/" + string.Join('/', teile);
    }

    public void OrdnerNeu(string pfad) => S.OrdnerNeu(pfad);

    public void Umbenennen(string alt, string neu) => S.Umbenennen(alt, neu);

    public void RechteSetzen(string pfad, short modus) => S.Rechte(pfad, modus);

    /// <summary>
    /// A link is deleted as a file, so its target is not touched. On SFTP a folder is emptied
    /// depth-first by recursion before it is removed. On FTP only the folder removal itself is
    /// requested.
    /// </summary>
    public void Loeschen(string pfad)
    {
        var s = S;
        var info = s.Info(pfad);
        if (info.Ordner && !info.Link)
        {
            if (zugang.IstFtp)
            {
                s.OrdnerLoeschen(pfad);
                return;
            }
            foreach (var k in s.Liste(pfad))
                Loeschen(k.Voll);
            s.OrdnerLoeschen(pfad);
        }
        else
            s.DateiLoeschen(pfad);
    }

    /// <summary>
    /// Any error, including a missing file connection, is reported as "does not exist".
    /// </summary>
    public bool Existiert(string pfad)
    {
        try { return S.Existiert(pfad); }
        catch { return false; }
    }

    /// <summary>Vorgänge, einzeln abbrechbar.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<
        string,
        CancellationTokenSource
    > transfers = new();

    /// <summary>Eine Datei nach der anderen: keine zwei Verbindungen kämpfen um eine Leitung.</summary>
    private readonly SemaphoreSlim transferReihe = new(1, 1);

    /// <summary>
    /// Unknown or already finished ids are ignored. Cancellation takes effect at the checks between
    /// entries and through the token passed to the transfer call.
    /// </summary>
    public void Abbrechen(string tid)
    {
        if (transfers.TryGetValue(tid, out var t))
        {
            t.Cancel();
        }
    }

    /// <summary>
    /// Progress state of one transfer. Fertig holds bytes of finished or skipped files, Datei the
    /// bytes of the current file, Nr the 1-based number of the current file, and Melden the time of
    /// the last report.
    /// </summary>
    private sealed class Lauf
    {
        public long Gesamt;
        public long Fertig;
        public long Datei;
        public int Dateien;
        public int Nr;
        public DateTime Melden;
        public string Name = "";
    }

    /// <summary>
    /// Reports at most once every 150 ms unless immer is set, which status changes use. "erreicht"
    /// is Fertig plus Datei: for example, 3,000,000 finished bytes plus 200,000 of the current file
    /// give 3,200,000.
    /// </summary>
    private void Fortschritt(
        string tid,
        string art,
        Lauf l,
        string status,
        string? fehler = null,
        bool immer = false
    )
    {
        var jetzt = DateTime.UtcNow;
        if (!immer && (jetzt - l.Melden).TotalMilliseconds < 150)
        {
            return;
        }
        l.Melden = jetzt;
        melden(
            "transfer",
            new
            {
                tid,
                sitzung = Id,
                art,
                name = l.Name,
                nr = l.Nr,
                von = l.Dateien,
                erreicht = l.Fertig + l.Datei,
                gesamt = l.Gesamt,
                status,
                fehler,
            }
        );
    }

    /// <summary>
    /// Plans the whole upload synchronously, returns the id at once and transfers in a background
    /// task.
    /// </summary>
    public string Hochladen(string ziel, IReadOnlyList<string> pfade, bool ueberschreiben)
    {
        // The id is the first 10 hex digits of a new GUID.
        var tid = Guid.NewGuid().ToString("N")[..10];
        var abbruch = new CancellationTokenSource();
        transfers[tid] = abbruch;

        // Was alles hochzuladen ist, steht vorher fest.
        var liste = new List<(string lokal, string fern, bool ordner)>();
        // A folder adds an entry for itself, then all subfolders, then all files below it, so
        // remote folders are created before files are written into them. Paths that are neither a
        // file nor a folder are skipped without notice.
        foreach (var pfad in pfade)
        {
            if (Directory.Exists(pfad))
            {
                // Trailing separators are trimmed first, so "C:\data\" becomes folder "data" under
                // the target.
                var ordnerfern = Verbinde(ziel, Path.GetFileName(pfad.TrimEnd('/', '\\')));
                liste.Add((pfad, ordnerfern, true));
                foreach (
                    var unter in Directory.GetDirectories(pfad, "*", SearchOption.AllDirectories)
                )
                    liste.Add(
                        (
                            unter,
                            Verbinde(ordnerfern, Path.GetRelativePath(pfad, unter).Replace('\\', '/')),
                            true
                        )
                    );
                foreach (var datei in Directory.GetFiles(pfad, "*", SearchOption.AllDirectories))
                    liste.Add(
                        (
                            datei,
                            Verbinde(ordnerfern, Path.GetRelativePath(pfad, datei).Replace('\\', '/')),
                            false
                        )
                    );
            }
            else if (File.Exists(pfad))
            {
                liste.Add((pfad, Verbinde(ziel, Path.GetFileName(pfad)), false));
            }
        }
        // Counts and sizes cover files only, and are read from disk before the transfer starts.
        var l = new Lauf
        {
            Dateien = liste.Count(x => !x.ordner),
            Gesamt = liste.Where(x => !x.ordner).Sum(x => new FileInfo(x.lokal).Length),
            Name = pfade.Count == 1
                ? Path.GetFileName(pfade[0].TrimEnd('/', '\\'))
                : pfade.Count + " Elemente",
        };
        // "wartet" is sent at once because the task may sit at the semaphore behind another
        // transfer.
        Fortschritt(tid, "hoch", l, "wartet", immer: true);

        string? fernTeil = null;
        string? ende = null, endeFehler = null;
        _ = Task.Run(async () =>
        {
            // The semaphore is shared by uploads and downloads of this session, so only one
            // transfer runs at a time.
            await transferReihe.WaitAsync();
            try
            {
                var s = S;
                foreach (var (lokal, fern, ordner) in liste)
                {
                    abbruch.Token.ThrowIfCancellationRequested();
                    if (ordner)
                    {
                        // A remote folder is created only when it is missing, so uploading into an
                        // existing tree works.
                        if (!s.Existiert(fern))
                            s.OrdnerNeu(fern);
                        continue;
                    }

                    l.Nr++;
                    l.Name = Path.GetFileName(lokal);
                    l.Datei = 0;
                    // A skipped file still counts as finished, so the progress reaches the total.
                    if (!ueberschreiben && s.Existiert(fern))
                    {
                        l.Fertig += new FileInfo(lokal).Length;
                        continue;
                    }
                    using var eingabe = File.OpenRead(lokal);
                    // Uploads go to a temporary name. The old target is deleted only after the
                    // upload succeeds and is then replaced by a rename, so an unfinished file
                    // never carries the final name.
                    fernTeil = fern + ".glxteil";
                    s.Hoch(
                        eingabe,
                        fernTeil,
                        n =>
                        {
                            l.Datei += n;
                            Fortschritt(tid, "hoch", l, "laeuft");
                        },
                        abbruch.Token
                    );
                    if (s.Existiert(fern))
                    {
                        s.DateiLoeschen(fern);
                    }
                    s.Umbenennen(fernTeil, fern);
                    // Cleared so that finally does not delete the file that was just renamed.
                    fernTeil = null;
                    l.Fertig += l.Datei;
                    l.Datei = 0;
                }
                // Restores the overall name for the final report, after per-file names were shown
                // during the run.
                l.Name = pfade.Count == 1
                    ? Path.GetFileName(pfade[0].TrimEnd('/', '\\'))
                    : pfade.Count + " Elemente";
                Fortschritt(tid, "hoch", l, "fertig", immer: true);
            }
            catch (OperationCanceledException)
            {
                // Cancel and failure reports wait for finally, so the partial remote file is
                // removed before the end is reported.
                ende = "abgebrochen";
            }
            catch (Exception ex)
            {
                ende = "fehler";
                endeFehler = ex.Message;
            }
            finally
            {
                // Auch bei Abbruch: das halbe Stück wegräumen, erst dann das Ende melden.
                if (fernTeil != null)
                {
                    // Uses Fern instead of S so that a lost connection cannot throw inside
                    // finally; errors are ignored.
                    try { Fern?.DateiLoeschen(fernTeil); } catch { }
                }
                if (ende != null)
                {
                    Fortschritt(tid, "hoch", l, ende, endeFehler, true);
                }
                transferReihe.Release();
                transfers.TryRemove(tid, out _);
            }
        });
        return tid;
    }

    /// <summary>
    /// Collects everything first, then downloads in the background and returns the id at once. On
    /// success, fertig receives the local path of the first source.
    /// </summary>
    public string Herunterladen(
        IReadOnlyList<string> quellen,
        string ziel,
        bool ueberschreiben,
        Action<string>? fertig = null
    )
    {
        var tid = Guid.NewGuid().ToString("N")[..10];
        var abbruch = new CancellationTokenSource();
        transfers[tid] = abbruch;

        // The display name is the last segment of the remote path, or the number of elements.
        var l = new Lauf
        {
            Name =
                quellen.Count == 1
                    ? quellen[0].TrimEnd('/').Split('/').Last()
                    : quellen.Count + " Elemente",
        };
        Fortschritt(tid, "runter", l, "wartet", immer: true);

        string? offenesTeil = null;
        _ = Task.Run(async () =>
        {
            await transferReihe.WaitAsync();
            try
            {
                var s = S;
                // Erst sammeln, was alles kommt: Anzahl der Dateien und Gesamtgröße
                // stehen so schon vor der Übertragung fest.
                var liste = new List<(string datei, string ziel, long groesse)>();
                var empfang = "";
                // Recursive walk. Local folders are created already during collection, and files
                // are listed with their size. A linked folder is skipped only below a chosen
                // folder, because link defaults to false for the chosen sources themselves.
                void Sammeln(string fern, string lokal, bool link = false)
                {
                    abbruch.Token.ThrowIfCancellationRequested();
                    var info = s.Info(fern);
                    if (info.Ordner)
                    {
                        // A linked folder inside the chosen one is not followed, so a link to an
                        // ancestor can't loop.
                        if (link)
                            return;
                        Directory.CreateDirectory(lokal);
                        foreach (var k in s.Liste(fern))
                        {
                            if (k.Name is "." or "..")
                                continue;
                            // LokalerPfad stops server names that would leave the local folder.
                            Sammeln(k.Voll, LokalerPfad(lokal, k.Name), k.Link);
                        }
                    }
                    else
                        liste.Add((fern, lokal, info.Groesse));
                }
                foreach (var q in quellen)
                {
                    var name = q.TrimEnd('/').Split('/').Last();
                    var ziellokal = Path.Combine(ziel, name);
                    // When not overwriting, a taken name is numbered: if "bild.png" exists it
                    // tries "bild (2).png", then "(3)" and so on. Only the top-level name is
                    // changed; entries inside keep their names.
                    if (!ueberschreiben && (File.Exists(ziellokal) || Directory.Exists(ziellokal)))
                    {
                        // auf dem Platz gibt es das schon: durchzählen statt verweigern
                        var n = 2;
                        while (File.Exists(ziellokal) || Directory.Exists(ziellokal))
                        {
                            ziellokal = Path.Combine(ziel, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
                            n++;
                        }
                    }
                    // The first source's final local path is what fertig and the final report
                    // show.
                    if (empfang == "")
                        empfang = ziellokal;
                    Sammeln(q, ziellokal);
                }
                // Counts are set only after collection, before the first byte moves.
                l.Dateien = liste.Count;
                l.Gesamt = liste.Sum(x => x.groesse);
                foreach (var (fern, dorthin, _) in liste)
                {
                    abbruch.Token.ThrowIfCancellationRequested();
                    l.Nr++;
                    l.Name = Path.GetFileName(dorthin);
                    l.Datei = 0;
                    // Downloads into a temporary file, which is closed when the using block ends
                    // before the move.
                    var teil = dorthin + ".glxteil";
                    offenesTeil = teil;
                    using (var ausgabe = File.Create(teil))
                    {
                        s.Runter(
                            fern,
                            ausgabe,
                            n =>
                            {
                                l.Datei += n;
                                Fortschritt(tid, "runter", l, "laeuft");
                            },
                            abbruch.Token
                        );
                    }
                    // The move replaces an existing file, so a numbered or overwritten target only
                    // ever appears complete.
                    File.Move(teil, dorthin, true);
                    offenesTeil = null;
                    l.Fertig += l.Datei;
                    l.Datei = 0;
                }
                l.Name = quellen.Count == 1 ? Path.GetFileName(empfang) : quellen.Count + " Elemente";
                Fortschritt(tid, "runter", l, "fertig", immer: true);
                // Called only when every file has succeeded.
                fertig?.Invoke(empfang);
            }
            catch (OperationCanceledException)
            {
                // Reported right away here; the partial local file is deleted afterwards in
                // finally.
                Fortschritt(tid, "runter", l, "abgebrochen", immer: true);
            }
            catch (Exception ex)
            {
                Fortschritt(tid, "runter", l, "fehler", ex.Message, true);
            }
            finally
            {
                transferReihe.Release();
                transfers.TryRemove(tid, out _);
                // Angefangenes nicht liegenlassen: ein halbes Bild sieht aus wie ein ganzes.
                if (offenesTeil != null)
                {
                    // Errors are ignored so that cleanup never hides the reported outcome.
                    try { File.Delete(offenesTeil); } catch { }
                }
            }
        });
        return tid;
    }

    /// <summary>Ein Name aus der Server-Liste als Eintrag direkt im lokalen Ordner.</summary>
    private static string LokalerPfad(string ordner, string name)
    {
        // The name must be a plain file name: "a/b" fails because its file name part is "b", and
        // "", "." and ".." are rejected outright. The resolved parent must then equal the base
        // folder exactly (ordinal comparison).
        var basis = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ordner));
        if (name is "" or "." or ".." || Path.GetFileName(name) != name)
            throw new Exception($"Ungültiger Dateiname vom Server: {name}");
        var voll = Path.GetFullPath(Path.Combine(basis, name));
        var eltern = Path.GetDirectoryName(voll);
        if (eltern == null
            || !string.Equals(Path.TrimEndingDirectorySeparator(eltern), basis, StringComparison.Ordinal))
            throw new Exception($"Ungültiger Dateiname vom Server: {name}");
        // Returns the combination with the folder as passed in, not the full path used for the
        // check.
        return Path.Combine(ordner, name);
    }

    /// <summary>
    /// Disposes each part separately so one failure does not stop the others. Nulling the fields
    /// afterwards makes HatTerminal and Verbunden false.
    /// </summary>
    private void Aufraeumen()
    {
        try
        {
            shell?.Dispose();
        }
        catch { }
        try
        {
            ssh?.Dispose();
        }
        catch { }
        try
        {
            Fern?.Dispose();
        }
        catch { }
        shell = null;
        ssh = null;
        Fern = null;
    }

    public void Dispose()
    {
        // Set first so the reader thread ends without a "getrennt" event. The cancelled transfer
        // tasks release the semaphore and clean up their partial files themselves.
        zu = true;
        foreach (var t in transfers.Values)
        {
            try
            {
                t.Cancel();
            }
            catch { }
        }
        Aufraeumen();
    }
}
