using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BraviTix.Kern;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraviTix;

/// <summary>Das Hauptfenster: randlos gemalt, Verschieben und Größenziehen kommen aus
/// der Oberfläche. Die Oberfläche liegt in der exe, die Nachrichten zum Windows-Teil
/// und die Antworten gehen als WebView2-Nachrichten hin und her.</summary>
sealed class Hauptfenster : Form, IHost
{
	/// <summary>
	/// Only requests under this prefix are served from inside the exe; navigation anywhere else is
	/// cancelled and https targets go to the default browser.
	/// </summary>
	const string Adresse = "https://bravitix.app/";
	readonly string daten;                 // Datenordner, mit dem die exe gestartet wurde
	readonly Dienst dienst;
	readonly WebView2 web = new() { Dock = DockStyle.Fill };
	bool bereit;
	bool wirklichBeenden;

	[DllImport("user32.dll")] static extern bool ReleaseCapture();
	[DllImport("user32.dll")] static extern nint SendMessage(nint h, int msg, nint w, nint l);
	[DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
	[DllImport("user32.dll")] static extern bool IsZoomed(nint h);
	[DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint h, int attr, ref int wert, int groesse);
	[DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(nint h, ref Raender r);
	/// <summary>
	/// WM_NCLBUTTONDOWN with HTCAPTION or a border hit-test code (10 to 17) makes Windows run its
	/// own move or resize loop.
	/// </summary>
	const int WM_NCCALCSIZE = 0x83, WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2, WM_SIZE = 5;

	struct Raender { public int l, r, o, u; }
	struct Rechteck { public int l, o, r, u; }

	public Hauptfenster(string daten)
	{
		this.daten = daten;
		Text = "BRAVITIX";
		// A failure to read the icon only leaves the default icon and must not stop the window
		// from opening.
		try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!; } catch { }
		FormBorderStyle = FormBorderStyle.Sizable;       // Rand zum Größenziehen; randlos malt WndProc
		MinimumSize = new Size(1000, 640);
		StartPosition = FormStartPosition.Manual;
		dienst = new Dienst(daten, this);

		BackColor = Farbe(dienst.Einstellungen.Text("hgFarbe", "#070d16"));
		web.DefaultBackgroundColor = BackColor;
		Controls.Add(web);

		// Mittig im Arbeitsbereich des Hauptbildschirms.
		Rectangle ar = Screen.PrimaryScreen!.WorkingArea;
		// The window is 1400 by 880, clipped to the working area, and centred at that clipped size.
		Bounds = new Rectangle(ar.X + Math.Max(0, ar.Width - 1400) / 2, ar.Y + Math.Max(0, ar.Height - 880) / 2,
			Math.Min(1400, ar.Width), Math.Min(880, ar.Height));
		WindowState = FormWindowState.Maximized;

		dienst.Ereignis += Senden;

		// Ein Zweitstart meldet sich über dieses Ereignis: dann das Fenster nach vorn holen.
		EventWaitHandle zeigen = new(false, EventResetMode.AutoReset, "Local\\BRAVITIX-Zeigen");
		// WaitOne blocks, so this loop runs on its own background thread and reaches the form only
		// through BeginInvoke.
		new Thread(() =>
		{
			while (zeigen.WaitOne())
			{
				// Setting TopMost on and off again lifts the window above others without leaving
				// it permanently on top.
				try { BeginInvoke(new Action(() => { if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized; Show(); Activate(); TopMost = true; TopMost = false; })); }
				catch { }
			}
		})
		{ IsBackground = true, Name = "Zeigen" }.Start();

		Load += async (_, _) => await EinrichtenSicher();

		FormClosing += (_, e) =>
		{
			// Until the interface reports "bereit", a close goes straight through, because no page
			// is there to answer the question.
			if (!wirklichBeenden && bereit)
			{
				e.Cancel = true;
				Senden(JsonSerializer.Serialize(new { e = "schliessenFragen", p = (object?)null })); // die Oberfläche fragt nach
				return;
			}
			try { dienst.AllesTrennen(); } catch { }
		};
	}

	/// <summary>Wie das Protokoll des Programms Farben schreibt (#rrggbb oder das Wort).</summary>
	internal static Color Farbe(string hex) { try { return ColorTranslator.FromHtml(hex); } catch { return Color.FromArgb(7, 13, 22); } }

	/// <summary>Die Einrichtung mit bis zu vier Versuchen, falls WebView2 gerade versagt;
	/// danach ein Hinweis.</summary>
	async Task EinrichtenSicher()
	{
		for (int versuch = 1; ; versuch++)
		{
			try { await Einrichten(); return; }
			catch (Exception ex)
			{
				Programm.Fehlerprotokoll($"WebView2-Start, Versuch {versuch}: {ex.GetType().Name}: {ex.Message}");
				if (IsDisposed || Disposing) return;
				// These two errors do not go away on a retry, so the notice is shown at once.
				bool endgueltig = ex is COMException c && c.HResult == unchecked((int)0x80010106) // Thread im falschen COM-Modus
					|| ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException;
				if (versuch >= 4 || endgueltig)
				{
					LanvedorHinweis.Zeigen(this,
						En ? "The display of BRAVITIX could not be started. Please restart the program. Details are in fehler.log."
						   : "Die Anzeige von BRAVITIX ließ sich nicht starten. Bitte das Programm neu starten. Einzelheiten stehen in fehler.log.",
						BackColor, "OK", null);
					return;
				}
				// After a failed attempt the next one starts one second later, giving at most four
				// attempts over about three seconds.
				await Task.Delay(1000);
				if (IsDisposed || Disposing) return;
			}
		}
	}

	async Task Einrichten()
	{
		// After a failed attempt the core may already exist, and creating it twice would throw.
		if (web.CoreWebView2 != null) return; // nach einem Fehlversuch schon steht es
		// Liegt die WebView2-Laufzeit nicht vor? Die bringt Windows 11 mit und die
		// Microsoft-Website für Windows 10. Erst fragen, dann den Download anbieten.
		string? laufzeit = null;
		try { laufzeit = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { }
		if (string.IsNullOrEmpty(laufzeit))
		{
			if (LanvedorHinweis.Zeigen(this,
				En ? "BRAVITIX needs the Microsoft WebView2 runtime. It comes with Windows 11 and is free for Windows 10. Open the download page now?"
					: "BRAVITIX braucht die Microsoft WebView2-Laufzeit. Sie ist bei Windows 11 dabei und für Windows 10 kostenlos. Jetzt die Downloadseite öffnen?",
				BackColor, En ? "Open download page" : "Downloadseite öffnen", En ? "Cancel" : "Abbrechen"))
				Oeffnen("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); // Microsoft, Evergreen-Laufzeit x64
			// Without the runtime the window cannot work, so it closes whether or not the download
			// page was opened, bypassing the close question.
			wirklichBeenden = true;
			Close();
			return;
		}
		// Eigenes WebView2-Datenverzeichnis unter %LOCALAPPDATA%\BRAVITIX; mit einem
		// eigenen Datenordner (BRAVITIX_DATEN) liegt es dort.
		string uds = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRAVITIX", "WebView2");
		// A custom data folder set through BRAVITIX_DATEN also holds the browser profile.
		if (Environment.GetEnvironmentVariable("BRAVITIX_DATEN") is { Length: > 0 }) uds = Path.Combine(daten, "WebView2"); // mit Datenordner: alles dort
		var env = await CoreWebView2Environment.CreateAsync(null, uds,
			new CoreWebView2EnvironmentOptions("--accept-lang=de-DE,de,en-US,en"));
		await web.EnsureCoreWebView2Async(env);
		var cv = web.CoreWebView2;
		bool entwickler = Environment.GetEnvironmentVariable("BRAVITIX_ENTWICKLER") == "1";
		cv.Settings.AreDefaultContextMenusEnabled = entwickler; // eigenes Menü kommt aus der Oberfläche
		cv.Settings.AreDevToolsEnabled = entwickler;
		cv.Settings.IsStatusBarEnabled = false;
		cv.Settings.IsZoomControlEnabled = false;
		cv.Settings.AreBrowserAcceleratorKeysEnabled = false;
		cv.Settings.IsGeneralAutofillEnabled = false;
		cv.Settings.IsPasswordAutosaveEnabled = false;

		// Die Oberfläche liegt in der exe; bravitix.app/... wird aus ihr gegeben,
		// das Symbole-Gerüst aus dem Symbole-Ordner.
		cv.AddWebResourceRequestedFilter(Adresse + "*", CoreWebView2WebResourceContext.All);
		cv.WebResourceRequested += Datei;
		cv.WebMessageReceived += Nachricht;
		// Pop-ups never open a second browser window; only https links are handed to the system.
		cv.NewWindowRequested += (_, e) => { e.Handled = true; if (e.Uri.StartsWith("https://")) Oeffnen(e.Uri); };
		cv.NavigationStarting += (_, e) =>
		{
			if (!e.Uri.StartsWith(Adresse)) { e.Cancel = true; if (e.Uri.StartsWith("https://")) Oeffnen(e.Uri); }
		};
		cv.Navigate(Adresse + "index.html");

		// Lizenzprüfung nach dem Start, dann einmal am Tag.
		_ = Task.Run(async () =>
		{
			// The check runs once right after start and then every 24 hours until the window is
			// disposed; a failed check is skipped and retried the next day.
			while (!IsDisposed)
			{
				try { var l = await dienst.Lizenz.Nachpruefen(); dienst.Melden("lizenz", l); } catch { }
				await Task.Delay(TimeSpan.FromHours(24));
			}
		});
	}

	void Datei(object? s, CoreWebView2WebResourceRequestedEventArgs e)
	{
		// The path is unescaped so that names with spaces or umlauts match the embedded resource
		// names.
		string pfad = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath.TrimStart('/'));
		if (pfad == "") pfad = "index.html";
		Stream? stream = null;
		string typ;
		if (pfad.StartsWith("symbole/"))
		{
			// Das Gerüst kommt aus dem Symbole-Ordner.
			string? datei = dienst.Symbole.Voll(pfad["symbole/".Length..]);
			if (datei != null && File.Exists(datei))
				try { stream = new MemoryStream(File.ReadAllBytes(datei)); } catch { }
			typ = Symbole.Typ(pfad);
		}
		else
		{
			// Die Oberfläche liegt in der exe: als eingebettete Dateien unter ui\.
			string? betten = typeof(Hauptfenster).Assembly.GetManifestResourceNames()
				.FirstOrDefault(n => n.Replace('\\', '/') == "ui/" + pfad);
			if (betten != null) stream = typeof(Hauptfenster).Assembly.GetManifestResourceStream(betten);
			typ = Path.GetExtension(pfad).ToLowerInvariant() switch
			{
				".html" => "text/html; charset=utf-8",
				".js" => "text/javascript; charset=utf-8",
				".css" => "text/css; charset=utf-8",
				".svg" => "image/svg+xml",
				".png" => "image/png",
				".wav" => "audio/wav",
				".ico" => "image/x-icon",
				".woff2" => "font/woff2",
				_ => "application/octet-stream"
			};
		}
		// Cache-Control no-store makes the interface load fresh from the exe each time instead of
		// from a stale cache.
		e.Response = stream == null
			? web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "")
			: web.CoreWebView2.Environment.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: " + typ + "\nCache-Control: no-store");
	}

	void Nachricht(object? s, CoreWebView2WebMessageReceivedEventArgs e)
	{
		string roh;
		try { roh = e.TryGetWebMessageAsString(); } catch { return; }
		JsonObject o;
		try { o = JsonNode.Parse(roh)!.AsObject(); } catch { return; }
		// A message without "m" counts as an empty method and goes on to the service like any
		// other call.
		string m = (string?)o["m"] ?? "";

		if (m.StartsWith("fenster."))
		{
			long id = (long?)o["id"] ?? 0;
			object wert = Fenster(m["fenster.".Length..], o["p"] as JsonObject ?? []);
			// Window commands are answered right away on the UI thread, so the reply can carry the
			// new maximized state.
			Senden(JsonSerializer.Serialize(new { id, ok = true, wert })); // synchron antworten (Maximieren meldet den Zustand zurück)
			return;
		}
		// Dateien per Ziehen: ihre Pfade kommen als Zusatz mit.
		JsonObject? zusatz = null;
		try
		{
			var teile = e.AdditionalObjects;
			if (teile != null && teile.Count > 0)
			{
				var pfade = new JsonArray();
				foreach (object t in teile)
					if (t is CoreWebView2File f) pfade.Add(f.Path);   // CoreWebView2File: Pfad liegt unter .Path, nicht unter .ToString()
				zusatz = new JsonObject { ["pfade"] = pfade };
			}
		}
		catch { }
		// Service calls run off the UI thread; their answer goes back as a separate message
		// matched by its id.
		_ = Task.Run(async () => { string antw = await dienst.Aufruf(roh, zusatz); Senden(antw); }); // Antwort kommt als eigene Nachricht
	}

	/// <summary>Antworten und Ereignisse gehen aus Nebenprozessen gelegentlich, wenn das
	/// Programm am Schließen ist; dann stillbleiben.</summary>
	void Senden(string json)
	{
		if (IsDisposed) return;
		// The service's "beenden" event is not passed to the page; it ends the program without the
		// close question.
		if (json.StartsWith("{\"e\":\"beenden\"")) { try { BeginInvoke(Beenden); } catch { } return; }
		// PostWebMessageAsString must run on the UI thread, and the form may be disposed by the
		// time the queued call runs.
		try { BeginInvoke(new Action(() => { if (!IsDisposed) web.CoreWebView2?.PostWebMessageAsString(json); })); } catch { }
	}

	// ――― Fensterbefehle der Oberfläche, Größenziehen, randlos malen ―――

	object Fenster(string was, JsonObject p)
	{
		switch (was)
		{
			case "bereit": bereit = true; break;
			case "min": WindowState = FormWindowState.Minimized; break;
			case "max": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
			// Close goes through FormClosing, which asks the interface first once it is ready.
			case "zu": Close(); break;              // mit Rückfrage über die Oberfläche
			case "beenden": Beenden(); break;
			case "ziehen": Systemschleife(HTCAPTION); break;           // bewegen; bei Maximierung gibt Windows die Maximierung auf
			// Edge codes: l, r, o, u map to 10, 11, 12, 15; corners lo, ro, lu, ru map to 13, 14,
			// 16, 17; anything else gives 0 and does nothing.
			case "groesse": Systemschleife((string?)p["r"] switch { "l" => 10, "r" => 11, "o" => 12, "lo" => 13, "ro" => 14, "u" => 15, "lu" => 16, "ru" => 17, _ => 0 }); break;
			case "farbe":
				BackColor = Farbe((string?)p["hg"] ?? "#070d16");
				web.DefaultBackgroundColor = BackColor;
				// The setting is written only when the colour actually changed, to avoid needless
				// saves.
				if (dienst.Einstellungen.Text("hgFarbe", "") != ((string?)p["hg"] ?? ""))
					dienst.Einstellungen.Setzen("hgFarbe", (string?)p["hg"] ?? "#070d16");
				break;
		}
		return new { max = WindowState == FormWindowState.Maximized };
	}

	void Beenden()
	{
		wirklichBeenden = true;
		try { dienst.AllesTrennen(); } catch { }
		Close();
	}

	public string Exe => Environment.ProcessPath ?? "";

	public void Oeffnen(string ziel)
	{
		// Start errors are rethrown with a readable message for the interface to show.
		try { Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true }); }
		catch (Exception ex) { throw new Exception("Ließ sich nicht öffnen: " + ex.Message); }
	}

	public void Papierkorb(string pfad)
	{
		// Folders are checked first; a path that no longer exists is silently ignored.
		if (Directory.Exists(pfad)) { FileSystem.DeleteDirectory(pfad, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); return; }
		if (File.Exists(pfad)) FileSystem.DeleteFile(pfad, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
	}

	/// <summary>Führt die Arbeit im Fenster-Thread aus (Dialoge kommen aus Nebenprozessen).</summary>
	T ImFenster<T>(Func<T> f) => InvokeRequired ? Invoke(f) : f();

	static string Filter(string art, bool en) => art switch
	{
		"bilder" => (en ? "Pictures" : "Bilder") + "|*.png;*.svg;*.ico;*.jpg;*.jpeg;*.gif;*.webp;*.bmp",
		"schluessel" => (en ? "Key files" : "Schlüsseldateien") + "|*.ppk;*.pem;*.key;id_*|" + (en ? "All files" : "Alle Dateien") + "|*.*",
		"json" => (en ? "Favourites" : "Favoriten") + "|*.json",
		"import" => (en ? "Sessions from other programs" : "Server aus anderen Programmen") + "|*.reg;*.ini;*.mxtsessions;*.xml;*.duck;*.json;config;*.conf|" + (en ? "All files" : "Alle Dateien") + "|*.*",
		"lanvedor" => "BRAVITIX|*.json",
		"putty" => "PuTTY / KiTTY|*.reg",
		"moba" => "MobaXterm|*.mxtsessions",
		"winscp" => "WinSCP|*.ini",
		"filezilla" => "FileZilla|*.xml",
		_ => (en ? "All files" : "Alle Dateien") + "|*.*"
	};

	bool En => dienst.Einstellungen.Text("sprache", "de") == "en";

	public string? OrdnerWaehlen(string titel, string vorschlag) => ImFenster(() =>
	{
		using var d = new FolderBrowserDialog { Description = titel, UseDescriptionForTitle = true, ShowNewFolderButton = true };
		if (vorschlag != "" && Directory.Exists(vorschlag)) d.InitialDirectory = vorschlag;
		return d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : null;
	});

	public string[] DateienWaehlen(string titel, string filter, bool mehrere) => ImFenster(() =>
	{
		using var d = new OpenFileDialog { Title = titel, Multiselect = mehrere, Filter = Filter(filter, En), CheckFileExists = true };
		return d.ShowDialog(this) == DialogResult.OK ? d.FileNames : Array.Empty<string>();
	});

	public string? SpeichernWaehlen(string titel, string name, string filter) => ImFenster(() =>
	{
		using var d = new SaveFileDialog { Title = titel, FileName = name, Filter = Filter(filter, En), OverwritePrompt = true };
		return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
	});

	/// <summary>Übergibt Verschieben oder Größenziehen an Windows; maximiert nur das Verschieben.</summary>
	void Systemschleife(int ht)
	{
		// A maximized window cannot be resized, so only moving (HTCAPTION) is passed on while
		// maximized.
		if (ht == 0 || WindowState == FormWindowState.Maximized && ht != HTCAPTION) return;
		// The mouse capture held by the WebView must be released first, or Windows does not start
		// the move or resize loop.
		ReleaseCapture();
		SendMessage(Handle, WM_NCLBUTTONDOWN, ht, 0);
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		// Attribute 33 with value 2 asks DWM for rounded corners; older systems ignore it.
		int ecken = 2; DwmSetWindowAttribute(Handle, 33, ref ecken, 4);   // abgerundete Ecken (Windows 11)
		// A one-pixel top margin lets DWM keep drawing the shadow on a window without a frame.
		Raender r = new() { l = 0, r = 0, o = 1, u = 0 };                  // Randschatten
		DwmExtendFrameIntoClientArea(Handle, ref r);
		MindestGroesse();
	}

	/// <summary>Die Mindestgröße je nach Bildschirm-Skalierung, höchstens der Arbeitsbereich.</summary>
	void MindestGroesse()
	{
		// At 150 % scaling the minimum is 1500 by 960, limited to the monitor's working area.
		double skalierung = DeviceDpi / 96.0;
		Rectangle ar = Screen.FromHandle(Handle).WorkingArea;
		MinimumSize = new Size(Math.Min(ar.Width, (int)(1000 * skalierung)), Math.Min(ar.Height, (int)(640 * skalierung)));
	}

	protected override void OnDpiChanged(DpiChangedEventArgs e) { base.OnDpiChanged(e); MindestGroesse(); }

	protected override void WndProc(ref Message m)
	{
		// Returning 0 without calling base makes the whole window client area, which removes the
		// visible frame while the resize border still works.
		if (m.Msg == WM_NCCALCSIZE && m.WParam != 0)
		{
			if (IsZoomed(Handle))       // maximiert: den Rand abziehen, den Windows über den Bildschirm hinaus legt
			{
				Rechteck rc = Marshal.PtrToStructure<Rechteck>(m.LParam);
				// Metrics 32, 33 and 92 are the sizing frame widths and padded border; a maximized
				// window is pushed past the screen by this much on each side.
				int vr = GetSystemMetrics(32) + GetSystemMetrics(92);   // breiter Rand + Umrandungsbreite (DPI-sicher)
				int hr = GetSystemMetrics(33) + GetSystemMetrics(92);   // hoher Rand + Umrandungsbreite
				rc.l += vr; rc.r -= vr; rc.o += hr; rc.u -= hr;
				Marshal.StructureToPtr(rc, m.LParam, false);
			}
			m.Result = 0;
			return;
		}
		base.WndProc(ref m);
		// The state is sent after base handling so that WindowState already holds the new value.
		if (m.Msg == WM_SIZE && bereit)
		{
			// Größenwechsel der Oberfläche melden (maximiert oder nicht).
			Senden(JsonSerializer.Serialize(new { e = "fenster", p = new { max = WindowState == FormWindowState.Maximized } }));
		}
	}
}
