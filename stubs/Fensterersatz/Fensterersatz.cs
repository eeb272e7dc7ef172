// STAND-IN, not the program: plays the part of the window (BraviTix, Hauptfenster) on Linux, where
// WinForms and WebView2 can't run. It creates Dienst on the data folder, serves the page embedded under
// ui/ and the icons under symbole/ on 127.0.0.1, gives the page a chrome.webview that carries each
// message to Dienst.Aufruf and answers and events back, and answers the dialogs of IHost on the console.
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BraviTix.Kern;

namespace BraviTix.Ersatz;

sealed class Fensterersatz : IHost
{
	readonly string daten;
	readonly Dienst dienst;
	readonly List<HttpListenerResponse> hoerer = new();
	readonly object konsole = new();
	bool bereit;
	bool max = true;   // wie Hauptfenster: startet maximiert

	/// <summary>chrome.webview im Browser: Nachrichten per POST, Antworten und Ereignisse per Server-Sent Events.</summary>
	const string Bruecke = """
		(function () {
		  var hoerer = [], quelle = new EventSource('/_ereignisse');
		  var offen = new Promise(function (ok) { quelle.onopen = ok; });
		  quelle.onmessage = function (m) { hoerer.forEach(function (f) { f({ data: m.data }); }); };
		  function senden(text, pfade) {
		    offen.then(function () {
		      fetch('/_nachricht' + (pfade ? '?pfade=' + encodeURIComponent(JSON.stringify(pfade)) : ''), { method: 'POST', body: text });
		    });
		  }
		  window.chrome = window.chrome || {};
		  window.chrome.webview = {
		    addEventListener: function (art, f) { if (art === 'message') hoerer.push(f); },
		    postMessage: function (text) { senden(text); },
		    // Aus dem Browser kommt kein Pfad mit: die Dateien gehen erst in einen Ablageordner.
		    postMessageWithAdditionalObjects: function (text, dateien) {
		      Promise.all(Array.from(dateien || []).map(function (d) {
		        return fetch('/_ablage?name=' + encodeURIComponent(d.name), { method: 'POST', body: d }).then(function (r) { return r.text(); });
		      })).then(function (pfade) { senden(text, pfade); });
		    }
		  };
		})();
		""";

	Fensterersatz(string daten)
	{
		this.daten = daten;
		dienst = new Dienst(daten, this);
		dienst.Ereignis += Senden;
	}

	static async Task Main(string[] args)
	{
		int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
		var ersatz = new Fensterersatz(Programm.Datenordner());
		var http = new HttpListener();
		http.Prefixes.Add($"http://127.0.0.1:{port}/");
		http.Start();
		Console.WriteLine($"BRAVITIX (Fensterersatz): http://127.0.0.1:{port}/  Daten: {ersatz.daten}");
		// Wie Hauptfenster: die Lizenz einmal nach dem Start nachprüfen.
		_ = Task.Run(async () => { try { ersatz.dienst.Melden("lizenz", await ersatz.dienst.Lizenz.Nachpruefen()); } catch { } });
		while (true)
		{
			var k = await http.GetContextAsync();
			_ = Task.Run(async () => { try { await ersatz.Bedienen(k); } catch (Exception ex) { Console.Error.WriteLine(ex.Message); try { k.Response.Abort(); } catch { } } });
		}
	}

	async Task Bedienen(HttpListenerContext k)
	{
		string pfad = Uri.UnescapeDataString(k.Request.Url!.AbsolutePath.TrimStart('/'));
		var antwort = k.Response;
		if (pfad == "_ereignisse")
		{
			antwort.ContentType = "text/event-stream";
			antwort.SendChunked = true;
			// Erst hören, dann öffnen: die Seite schickt ihren ersten Aufruf, sobald die Zeile ankommt.
			lock (hoerer)
			{
				hoerer.Add(antwort);
				antwort.OutputStream.Write(Encoding.UTF8.GetBytes(": offen\n\n"));
				antwort.OutputStream.Flush();
			}
			return;
		}
		if (k.Request.HttpMethod == "POST")
		{
			if (pfad == "_ablage")
			{
				string ordner = Directory.CreateTempSubdirectory("bravitix-ablage").FullName;
				string datei = Path.Combine(ordner, Path.GetFileName(k.Request.QueryString["name"] ?? "datei"));
				using (var f = File.Create(datei)) await k.Request.InputStream.CopyToAsync(f);
				await Schreiben(antwort, 200, "text/plain", Encoding.UTF8.GetBytes(datei));
				return;
			}
			string roh = await new StreamReader(k.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
			string? pfade = k.Request.QueryString["pfade"];
			await Schreiben(antwort, 204, "text/plain", Array.Empty<byte>());
			Nachricht(roh, pfade == null ? null : new JsonObject { ["pfade"] = JsonNode.Parse(pfade) });
			return;
		}
		if (pfad == "") pfad = "index.html";
		byte[]? inhalt = null;
		string typ;
		if (pfad.StartsWith("symbole/"))
		{
			string? datei = dienst.Symbole.Voll(pfad["symbole/".Length..]);
			if (datei != null && File.Exists(datei)) inhalt = File.ReadAllBytes(datei);
			typ = Symbole.Typ(pfad);
		}
		else if (pfad == "_webview.js") { inhalt = Encoding.UTF8.GetBytes(Bruecke); typ = "text/javascript; charset=utf-8"; }
		else
		{
			var a = typeof(Fensterersatz).Assembly;
			string? name = a.GetManifestResourceNames().FirstOrDefault(n => n.Replace('\\', '/') == "ui/" + pfad);
			if (name != null) { using var s = a.GetManifestResourceStream(name)!; using var m = new MemoryStream(); s.CopyTo(m); inhalt = m.ToArray(); }
			// Die Brücke kommt vor alle Skripte der Seite.
			if (inhalt != null && pfad == "index.html")
				inhalt = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(inhalt).Replace("<head>", "<head><script src=\"_webview.js\"></script>"));
			typ = Path.GetExtension(pfad) switch
			{
				".html" => "text/html; charset=utf-8", ".js" => "text/javascript; charset=utf-8", ".css" => "text/css; charset=utf-8",
				".svg" => "image/svg+xml", ".png" => "image/png", _ => "application/octet-stream"
			};
		}
		if (inhalt == null) await Schreiben(antwort, 404, "text/plain", Encoding.UTF8.GetBytes("Not Found"));
		else await Schreiben(antwort, 200, typ, inhalt);
	}

	static async Task Schreiben(HttpListenerResponse a, int status, string typ, byte[] inhalt)
	{
		a.StatusCode = status;
		a.ContentType = typ;
		a.Headers["Cache-Control"] = "no-store";
		a.ContentLength64 = inhalt.Length;
		await a.OutputStream.WriteAsync(inhalt);
		a.Close();
	}

	/// <summary>Wie Hauptfenster.Nachricht: fenster.* beantwortet der Ersatz selbst, alles andere der Dienst.</summary>
	void Nachricht(string roh, JsonObject? zusatz)
	{
		JsonObject o;
		try { o = JsonNode.Parse(roh)!.AsObject(); } catch { return; }
		string m = (string?)o["m"] ?? "";
		if (m.StartsWith("fenster."))
		{
			long id = (long?)o["id"] ?? 0;
			var p = o["p"] as JsonObject ?? new JsonObject();
			switch (m["fenster.".Length..])
			{
				case "bereit": bereit = true; break;
				case "max": max = !max; break;
				case "zu":
					if (bereit) Senden(JsonSerializer.Serialize(new { e = "schliessenFragen", p = (object?)null }));
					else Beenden();
					break;
				case "beenden": Beenden(); break;
				case "farbe":
					if (dienst.Einstellungen.Text("hgFarbe", "") != ((string?)p["hg"] ?? ""))
						dienst.Einstellungen.Setzen("hgFarbe", (string?)p["hg"] ?? "#070d16");
					break;
			}
			Senden(JsonSerializer.Serialize(new { id, ok = true, wert = new { max } }));
			return;
		}
		_ = Task.Run(async () => Senden(await dienst.Aufruf(roh, zusatz)));
	}

	void Senden(string json)
	{
		if (json.StartsWith("{\"e\":\"beenden\"")) { Beenden(); return; }
		var daten = Encoding.UTF8.GetBytes("data: " + json + "\n\n");
		lock (hoerer)
			foreach (var h in hoerer.ToList())
			{
				try { h.OutputStream.Write(daten); h.OutputStream.Flush(); }
				catch { hoerer.Remove(h); }
			}
	}

	void Beenden()
	{
		Console.WriteLine("BRAVITIX wird beendet.");
		try { dienst.AllesTrennen(); } catch { }
		Environment.Exit(0);
	}

	// ――― IHost: Dialoge auf der Konsole ―――

	string? Fragen(string text)
	{
		lock (konsole)
		{
			Console.Write(text + " (leer = abbrechen): ");
			string? zeile = Console.ReadLine()?.Trim();
			return string.IsNullOrEmpty(zeile) ? null : zeile;
		}
	}

	public string Exe => Environment.ProcessPath ?? "";

	public void Oeffnen(string ziel) => Console.WriteLine("Öffnen: " + ziel);

	public string OrdnerWaehlen(string titel, string vorschlag) => Fragen($"{titel} – Ordner{(vorschlag != "" ? " [" + vorschlag + "]" : "")}")!;

	public string[] DateienWaehlen(string titel, string filter, bool mehrere) =>
		Fragen($"{titel} – {(mehrere ? "Dateien, getrennt mit |" : "Datei")} ({(filter == "" ? "alle" : filter)})")?
			.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<string>();

	public string SpeichernWaehlen(string titel, string name, string filter) => Fragen($"{titel} – speichern als [{name}]")!;

	/// <summary>Statt des Papierkorbs: ein Ordner "Papierkorb" im Datenordner.</summary>
	public void Papierkorb(string pfad)
	{
		string korb = Path.Combine(daten, "Papierkorb");
		Directory.CreateDirectory(korb);
		string ziel = Path.Combine(korb, Path.GetFileName(pfad.TrimEnd('/')));
		for (int n = 2; File.Exists(ziel) || Directory.Exists(ziel); n++) ziel = Path.Combine(korb, Path.GetFileName(pfad.TrimEnd('/')) + " " + n);
		if (File.Exists(pfad)) File.Move(pfad, ziel);
		else if (Directory.Exists(pfad))
		{
			// Über Dateisystemgrenzen verschiebt Directory.Move nicht: dann kopieren und löschen.
			try { Directory.Move(pfad, ziel); }
			catch (IOException)
			{
				using var cp = Process.Start("cp", new[] { "-a", pfad, ziel })!;
				cp.WaitForExit();
				if (cp.ExitCode != 0) throw new IOException("Ließ sich nicht in den Papierkorb legen: " + pfad);
				Directory.Delete(pfad, true);
			}
		}
	}
}
