/*
 * Launches the engineering bridge through its shell script, with a stub API DLL copied under the
 * V17 public-API path below ZALVORO_PROGRAMMI. The main test first runs "--versioni" to check the
 * reported version line. It then starts a stub host under mono, which opens a project and prints
 * its pid and path. A second bridge process attaches to that session by pid and path, lists
 * blocks, exports one to XML and compiles. A second test sends an unknown verb without starting
 * anything.
 */
using System.Text.Json;
using System.Xml.Linq;

namespace Zalvoro.Ponti.Tests;

/// <summary>
/// Il ponte TIA (net48) avviato come lo avvia Tools, dal percorso di ZALVORO_PONTE_TIA: su Linux lo
/// script Zalvoro.Tia.Ponte/zalvoro-tia-ponte, che lo esegue con mono. Openness e' il sostituto, trovato
/// dove il ponte cerca TIA Portal (sotto ZALVORO_PROGRAMMI).
/// </summary>
public sealed class PonteTiaTests
{
    private readonly string _cartella = Processi.Temporanea();
    private readonly Dictionary<string, string> _ambiente;
    private readonly string _ponte;

    public PonteTiaTests()
    {
        var api = Path.Combine(_cartella, "Siemens", "Automation", "Portal V17", "PublicAPI", "V17");
        Directory.CreateDirectory(api);
        File.Copy(Processi.Uscita("stubs/TiaOpenness", "net48", "Siemens.Engineering.dll"), Path.Combine(api, "Siemens.Engineering.dll"));
        _ambiente = new() { ["TIA_FINTO_DATI"] = Path.Combine(_cartella, "tia"), ["ZALVORO_PROGRAMMI"] = _cartella };
        // Called only to assert the executable exists. The script path built next is what actually
        // runs.
        Processi.Uscita("Zalvoro.Tia.Ponte", "net48", "Zalvoro.Tia.Ponte.exe");
        _ponte = Path.Combine(Processi.Radice, "Zalvoro.Tia.Ponte", "zalvoro-tia-ponte");
    }

    private static JsonElement Dato(JsonElement r)
    {
        Assert.True(Processi.Ok(r), r.ToString());
        return r.GetProperty("dato");
    }

    [Fact]
    public void Versioni_poi_avvia_sessioni_blocchi_esporta_compila_sul_progetto_del_sostituto()
    {
        var versioni = Processi.Avvia(_ponte, "--versioni", _cartella, _ambiente);
        var riga = Processi.Riga(versioni);
        Assert.StartsWith("17.0\t", riga); // senza BOM in testa
        Assert.Equal(0, Processi.Chiudi(versioni));

        var tia = Processi.Avvia("mono", "\"" + Processi.Uscita("stubs/TiaPortal.Host", "net48", "TiaPortal.Host.exe") + "\" \"" + Path.Combine(_cartella, "progetti") + "\"", _cartella, _ambiente);
        try
        {
            // The host's first output line is "pid<TAB>path". Reading it also waits until the
            // project is open.
            var aperto = Processi.Riga(tia).Split('\t');
            int pid = int.Parse(aperto[0]);
            var ponte = Processi.Avvia(_ponte, "", _cartella, _ambiente);
            Dato(Processi.Domanda(ponte, new { id = 1, cmd = "avvia", arg = new { versione = "V17" } }));
            var sessioni = Dato(Processi.Domanda(ponte, new { id = 2, cmd = "sessioni", arg = new { } })).GetProperty("sessioni");
            // The listed sessions must include the host just started, matched on both pid and
            // project path.
            Assert.Contains(sessioni.EnumerateArray(), s => s.GetProperty("pid").GetInt32() == pid && s.GetProperty("percorso").GetString() == aperto[1]);
            // Binds the name "c1" that the following requests use.
            Dato(Processi.Domanda(ponte, new { id = 3, cmd = "collega", arg = new { progetto = "c1", pid, percorso = aperto[1] } }));

            var blocchi = Dato(Processi.Domanda(ponte, new { id = 4, cmd = "blocchi", arg = new { progetto = "c1" } })).GetProperty("blocchi");
            Assert.Contains(blocchi.EnumerateArray(), b => b.GetProperty("nome").GetString() == "FB_Motore" && b.GetProperty("tipo").GetString() == "FB");

            var file = Path.Combine(_cartella, "export", "FB_Motore.xml");
            Dato(Processi.Domanda(ponte, new { id = 5, cmd = "esporta", arg = new { progetto = "c1", blocco = "FB_Motore", destinazione = file } }));
            // Name is read from root, then SW.Blocks.FB, then AttributeList, then Name. A missing
            // element throws rather than failing an assertion.
            Assert.Equal("FB_Motore", XDocument.Load(file).Root!.Element("SW.Blocks.FB")!.Element("AttributeList")!.Element("Name")!.Value);

            var compila = Dato(Processi.Domanda(ponte, new { id = 6, cmd = "compila", arg = new { progetto = "c1" } }));
            Assert.Equal(0, compila.GetProperty("errori").GetInt32());
            Assert.Equal("Success", compila.GetProperty("stato").GetString());
            // The bridge exits 0 once its input is closed.
            Assert.Equal(0, Processi.Chiudi(ponte));
        }
        finally { Processi.Chiudi(tia); }
    }

    [Fact]
    public void Verbo_sconosciuto_senza_avvia_risponde_ok_false_e_il_ponte_termina_con_zero()
    {
        var ponte = Processi.Avvia(_ponte, "", _cartella, _ambiente);
        var r = Processi.Domanda(ponte, new { id = 7, cmd = "scarica_plc", arg = new { } });
        Assert.False(Processi.Ok(r));
        // The reply echoes the request id even for a rejected verb.
        Assert.Equal(7, r.GetProperty("id").GetInt32());
        Assert.Equal(0, Processi.Chiudi(ponte));
    }
}
