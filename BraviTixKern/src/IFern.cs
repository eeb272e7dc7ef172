/*
 * Declares the operations on a remote folder: looking up, listing and checking entries, creating,
 * renaming, setting permissions and deleting, plus streamed upload and download with a progress
 * callback and cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace BraviTix.Kern
{
    /// <summary>Der ferne Ordner hinter SFTP, FTP oder FTPS.</summary>
    public interface IFern : IDisposable
    {
        string Arbeitsordner { get; }
        FernEintrag Info(string pfad);
        IEnumerable<FernEintrag> Liste(string pfad);
        bool Existiert(string pfad);
        void OrdnerNeu(string pfad);
        void Umbenennen(string alt, string neu);
        void Rechte(string pfad, short modus);
        void DateiLoeschen(string pfad);
        void OrdnerLoeschen(string pfad);
        /// <summary>
        /// Reads from ein and writes to the remote path ziel, reporting progress through a long
        /// value.
        /// </summary>
        void Hoch(Stream ein, string ziel, Action<long> fortschritt, CancellationToken t);
        void Runter(string quelle, Stream aus, Action<long> fortschritt, CancellationToken t);
    }
}
