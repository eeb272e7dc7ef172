using System.Drawing;
using System.Windows.Forms;

namespace BraviTix;

/// <summary>Eigene Meldungsfenster im Stil des Programms: dunkles Fenster mit hellblauem
/// Rand.</summary>
static class LanvedorHinweis
{
	/// <summary>Zeigt eine Meldung mit dem Knopf "ja" und, falls angegeben, dem Knopf
	/// "nein"; gibt "true" zurück, wenn "ja" gewählt wurde.</summary>
	public static bool Zeigen(IWin32Window? besitzer, string text, Color hg, string? ja, string? nein)
	{
		using Form f = new()
		{
			FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterParent,
			Size = new Size(520, 210), BackColor = hg, ShowInTaskbar = besitzer == null, TopMost = true
		};
		Color akzent = Color.FromArgb(24, 200, 255);
		// The 2-pixel border is inset by 1 so that it lies fully inside the borderless form.
		f.Paint += (_, e) => { using var stift = new Pen(akzent, 2); e.Graphics.DrawRectangle(stift, 1, 1, f.Width - 3, f.Height - 3); };
		var ueberschrift = new Label { Text = "BRAVITIX", ForeColor = akzent, Font = new Font("Segoe UI Semibold", 12), AutoSize = true, Location = new Point(22, 18) };
		var inhalt = new Label { Text = text, ForeColor = Color.FromArgb(230, 243, 255), Font = new Font("Segoe UI", 10.5f), Location = new Point(22, 54), Size = new Size(476, 90) };
		// The main button gets the accent colour; the second one stays dark.
		Button knopf(string? t, bool haupt, DialogResult r) => new()
		{
			Text = t, DialogResult = r, FlatStyle = FlatStyle.Flat, AutoSize = true, Padding = new Padding(12, 4, 12, 4),
			Font = new Font("Segoe UI", 10), BackColor = haupt ? akzent : Color.FromArgb(18, 32, 58),
			ForeColor = haupt ? Color.FromArgb(4, 18, 28) : Color.FromArgb(230, 243, 255)
		};
		Button jaKnopf = knopf(ja, true, DialogResult.OK); jaKnopf.FlatAppearance.BorderColor = akzent;
		f.Controls.AddRange(new Control[] { ueberschrift, inhalt, jaKnopf });
		// With AcceptButton and CancelButton, Enter chooses "ja" and Escape "nein"; closing any
		// other way counts as not "ja".
		f.AcceptButton = jaKnopf;
		Button? neinKnopf = null;
		if (nein != null)
		{
			neinKnopf = knopf(nein, false, DialogResult.Cancel); neinKnopf.FlatAppearance.BorderColor = Color.FromArgb(27, 45, 71);
			f.Controls.Add(neinKnopf);
			f.CancelButton = neinKnopf;
		}
		f.Load += (_, _) =>
		{
			// Buttons are placed on Load, once AutoSize has given them their real width, keeping
			// 22 pixels from the corner and 10 between them.
			jaKnopf.Location = new Point(f.Width - 22 - jaKnopf.Width, f.Height - 22 - jaKnopf.Height);
			if (neinKnopf != null) neinKnopf.Location = new Point(jaKnopf.Left - 10 - neinKnopf.Width, jaKnopf.Top);
		};
		return f.ShowDialog(besitzer) == DialogResult.OK;
	}
}
