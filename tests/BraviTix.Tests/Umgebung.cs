using System.Text.Json;
using System.Text.Json.Nodes;
using BraviTix.Kern;
using Xunit;

// Lizenz.Ersatz und Lizenz.RegistryErsatz gelten für den ganzen Prozess: die Tests laufen nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraviTix.Tests;

/// <summary>Das Fenster für die Tests: jeder Dialog antwortet mit dem, was der Test vorher hinlegt.</summary>
sealed class TestHost : IHost
{
    public readonly Queue<string?> Ordner = new(), Speichern = new();
    public readonly Queue<string[]> Dateien = new();
    public readonly List<string> Filter = new(), Geoeffnet = new(), Geloescht = new();
    public string Exe => "";
    public void Oeffnen(string ziel) { lock (Geoeffnet) Geoeffnet.Add(ziel); }
    /// <summary>
    /// Dequeue throws if the test queued no answer. A queued null is passed through despite the
    /// non-null return type.
    /// </summary>
    public string OrdnerWaehlen(string titel, string vorschlag) => Ordner.Dequeue()!;
    public string[] DateienWaehlen(string titel, string filter, bool mehrere) { Filter.Add(filter); return Dateien.Dequeue(); }
    public string SpeichernWaehlen(string titel, string name, string filter) { Filter.Add(filter); return Speichern.Dequeue()!; }
    public void Papierkorb(string pfad) { Geloescht.Add(pfad); File.Delete(pfad); }
}

sealed class DienstFehler(string text) : Exception(text);

/// <summary>Ein Dienst auf einem frischen Datenordner, so verbunden wie im Fenster.</summary>
class Umgebung : IDisposable
{
    static readonly string Wurzel = Directory.CreateTempSubdirectory("bravitix-test").FullName;

    static Umgebung()
    {
        // The static constructor runs before the first instance, so every Dienst sees this folder.
        Environment.SetEnvironmentVariable("BRAVITIX_DATEN", Wurzel);
        // Der Lizenzserver ist nicht zu haben: er lehnt hier alles ab.
        Lizenz.Ersatz = (pfad, koerper) => Task.FromResult((403, (JsonObject?)new JsonObject { ["gueltig"] = false, ["grund"] = "Abgelehnt." }, (string?)null));
    }

    public readonly string Daten = Directory.CreateTempSubdirectory("daten").FullName;
    public readonly TestHost Host = new();
    public readonly Dienst Dienst;
    public readonly List<JsonObject> Ereignisse = new();

    public Umgebung()
    {
        // This is set per instance and before the Dienst is built, so each test starts with its
        // own first-start file inside its data folder.
        Lizenz.RegistryErsatz = Path.Combine(Daten, "erststart");
        Dienst = new Dienst(Daten, Host);
        Dienst.Ereignis += e => { lock (Ereignisse) Ereignisse.Add(JsonNode.Parse(e)!.AsObject()); };
    }

    /// <summary>Ein Aufruf, wie das Fenster ihn weiterreicht; "ok":false wird zur Ausnahme.</summary>
    public async Task<JsonNode?> Rufe(string m, object? p = null, JsonObject? zusatz = null)
    {
        // The fixed id 7 lets the next line check that the reply belongs to this call. A missing p
        // is sent as an empty object.
        var a = JsonNode.Parse(await Dienst.Aufruf(JsonSerializer.Serialize(new { id = 7, m, p = p ?? new { } }), zusatz))!;
        Assert.Equal(7, (int)a["id"]!);
        if (!(bool)a["ok"]!) throw new DienstFehler((string)a["fehler"]!);
        return a["wert"];
    }

    public async Task<string> Fehler(string m, object? p = null) => (await Assert.ThrowsAsync<DienstFehler>(() => Rufe(m, p))).Message;

    public static async Task Bis(Func<bool> erfuellt, int sekunden = 60)
    {
        // The condition is checked before the deadline, so one already met returns at once.
        for (var ende = DateTime.UtcNow.AddSeconds(sekunden); !erfuellt(); await Task.Delay(50))
            if (DateTime.UtcNow > ende) throw new TimeoutException("Zeit abgelaufen.");
    }

    /// <summary>Wartet auf ein Ereignis "e", dessen p passt.</summary>
    public async Task<JsonNode> Warten(string e, Func<JsonNode, bool>? passt = null)
    {
        JsonNode? p = null;
        // Returns the first match in the whole list, so an event recorded before this call also
        // counts, and the same event satisfies every later wait. The lock guards against the
        // handler adding from another thread.
        await Bis(() => { lock (Ereignisse) p = Ereignisse.FirstOrDefault(x => (string?)x["e"] == e && (passt == null || passt(x["p"]!)))?["p"]; return p != null; });
        return p!;
    }

    public string Datei(string name, string inhalt = "")
    {
        var p = Path.Combine(Daten, name);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, inhalt);
        return p;
    }

    /// <summary>Alle Verbindungen des Baums mit dem Pfad ihrer Ordner.</summary>
    public async Task<List<(JsonNode k, string ordner)>> Verbindungen()
    {
        var liste = new List<(JsonNode, string)>();
        void Gehen(JsonArray a, string o)
        {
            foreach (var k in a)
                if ((string?)k!["art"] == "ordner") Gehen(k["kinder"]!.AsArray(), o + "/" + k["name"]);
                else liste.Add((k, o));
        }
        Gehen((await Rufe("favoriten.liste"))!.AsArray(), "");
        return liste;
    }

    public void Dispose()
    {
        // Connections are closed before the folder is removed. A failed delete is ignored.
        Dienst.AllesTrennen();
        try { Directory.Delete(Daten, true); } catch { }
    }
}
