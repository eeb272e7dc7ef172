/*
 * Holds the data for one connection as an immutable record, with the protocol defaulting to "sftp"
 * when none is given.
 */
namespace BraviTix.Kern;

/// <summary>Die Zugangsdaten für eine Verbindung.</summary>
public sealed record Zugang(string Host, int Port, string Benutzer, string Passwort,
    string Schluessel, string Passphrase, string Fingerabdruck, string Protokoll = "sftp")
{
    /// <summary>
    /// The match is exact and case-sensitive, so "FTP" or the default "sftp" gives false.
    /// </summary>
    public bool IstFtp => Protokoll is "ftp" or "ftps" or "ftpsi";
}
