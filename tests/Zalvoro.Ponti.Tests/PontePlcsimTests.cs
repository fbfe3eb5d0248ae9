/*
 * Drives the simulator bridge with one request per process. Each Richiesta launches the bridge's
 * shell script in the per-test folder with the test environment, sends one JSON line, then closes
 * input to collect the exit code. The constructor copies a stub runtime DLL to the path the bridge
 * searches under ZALVORO_PROGRAMMI. Registra runs a stub panel under mono to register instances,
 * with PLCSIM_FINTO_DATI pointing at a folder inside the test folder. Tests cover discovery, live
 * write then read-back from another process, a refused write, a test plan run over a memory
 * archive, and an unknown command.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zalvoro.Ponti.Tests;

/// <summary>
/// Il ponte PLCSIM Advanced (net48) dallo script Zalvoro.Plcsim.Ponte/zalvoro-plcsim-ponte (mono), una
/// richiesta per processo, sul sostituto del runtime trovato sotto ZALVORO_PROGRAMMI.
/// </summary>
public sealed class PontePlcsimTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary folder and
    /// environment.
    /// </summary>
    private readonly string _banco = Processi.Temporanea();
    private readonly Dictionary<string, string> _ambiente;

    public PontePlcsimTests()
    {
        // Il ponte cerca l'SDK sotto i programmi comuni: con mono il percorso parte dalla cartella di lavoro.
        var api = Path.Combine(_banco, "Siemens", "PLCSIMADV", "API", "7.0");
        Directory.CreateDirectory(api);
        File.Copy(Processi.Uscita("stubs/PlcsimAdvanced.Runtime", "net48", "Siemens.Simatic.Simulation.Runtime.Api.x64.dll"),
            Path.Combine(api, "Siemens.Simatic.Simulation.Runtime.Api.x64.dll"));
        // Both variables point inside the test's own folder, so separate processes launched by the
        // same test share it.
        _ambiente = new() { ["PLCSIM_FINTO_DATI"] = Path.Combine(_banco, "simulatore"), ["ZALVORO_PROGRAMMI"] = _banco };
    }

    private JsonElement Richiesta(object richiesta, out int uscita)
    {
        // Called only for its assertion, which fails early when the executable has not been built,
        // even though the script is what gets launched.
        Processi.Uscita("Zalvoro.Plcsim.Ponte", "net48", "Zalvoro.Plcsim.Ponte.exe");
        var p = Processi.Avvia(Path.Combine(Processi.Radice, "Zalvoro.Plcsim.Ponte", "zalvoro-plcsim-ponte"), "", _banco, _ambiente);
        var r = Processi.Domanda(p, richiesta);
        // The exit code is handed back through out because some tests expect 0 and others 1.
        uscita = Processi.Chiudi(p);
        return r;
    }

    private void Registra(string argomenti)
    {
        // The panel must exit 0, otherwise the instance is taken as not registered.
        var p = Processi.Avvia("mono", "\"" + Processi.Uscita("stubs/PlcsimAdvanced.Pannello", "net48", "PlcsimAdvanced.Pannello.exe") + "\" " + argomenti, _banco, _ambiente);
        Assert.Equal(0, Processi.Chiudi(p));
    }

    [Fact]
    public void Scopri_elenca_l_istanza_e_live_scrive_poi_rilegge_un_byte()
    {
        // Registers Banco_1 and declares the symbol "Marcatore" that the later read uses. The read
        // expects 165, the value written to MB10.
        Registra("registra Banco_1 \"tag=Marcatore;Marker;Byte;10;0\"");

        var scopri = Richiesta(new { Comando = "scopri" }, out _);
        Assert.True(Processi.Ok(scopri), scopri.ToString());
        Assert.Contains(scopri.GetProperty("risposta").GetProperty("istanze").EnumerateArray(), i => i.GetProperty("nome").GetString() == "Banco_1");

        // Writing needs ScritturaAbilitata set to true. The byte written is 165.
        var scrivi = Richiesta(new { Comando = "live", IstanzaLive = "Banco_1", OperazioneLive = "scrivi", ScritturaAbilitata = true,
            VociLive = new[] { new { Indirizzo = "MB10", Tipo = "Byte", Valore = "165" } } }, out var codice);
        Assert.Equal(0, codice);
        Assert.True(scrivi.GetProperty("risposta").GetProperty("scritture")[0].GetProperty("accettata").GetBoolean(), scrivi.ToString());

        // Un altro processo rilegge lo stesso byte per simbolo.
        var leggi = Richiesta(new { Comando = "live", IstanzaLive = "Banco_1", OperazioneLive = "leggi",
            VociLive = new[] { new { Indirizzo = "Marcatore", Tipo = "Byte", Valore = "" }, new { Indirizzo = "MD10", Tipo = "Byte", Valore = "" } } }, out _);
        // The first sample is "Marcatore", read by symbol in a separate process from the one that
        // wrote it.
        var campione = leggi.GetProperty("risposta").GetProperty("campioni")[0];
        Assert.Equal("Good", campione.GetProperty("qualita").GetString());
        Assert.Equal(165, campione.GetProperty("valore").GetInt32());
        // Un indirizzo doppia parola letto come Byte non da' per buono il byte 13.
        Assert.Equal("Bad", leggi.GetProperty("risposta").GetProperty("campioni")[1].GetProperty("qualita").GetString());
    }

    [Fact]
    public void Scrittura_live_senza_abilitazione_e_rifiutata()
    {
        Registra("registra Banco_2");
        // Same write shape as above, but with enabling turned off.
        var r = Richiesta(new { Comando = "live", IstanzaLive = "Banco_2", OperazioneLive = "scrivi", ScritturaAbilitata = false,
            VociLive = new[] { new { Indirizzo = "MB0", Tipo = "Byte", Valore = "1" } } }, out var codice);
        Assert.False(Processi.Ok(r));
        // A refused write ends the process with exit code 1.
        Assert.Equal(1, codice);
    }

    [Fact]
    public void Prova_con_archivio_memoria_nella_cartella_della_prova_supera_le_asserzioni()
    {
        var dir = Path.Combine(_banco, "prova1");
        Directory.CreateDirectory(dir);
        var archivio = Path.Combine(dir, "memoria.zip");
        // Creates a zip with a single entry. The nested usings close the writer and the archive
        // before the file is hashed.
        using (var z = ZipFile.Open(archivio, ZipArchiveMode.Create)) using (var w = new StreamWriter(z.CreateEntry("SIMATIC_MC/programma.txt").Open())) w.Write("OB1");
        // Lowercase hex SHA-256 of the archive bytes, passed as Sha256Archivio. PianoSha256 is
        // just 64 'a' characters.
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(archivio))).ToLowerInvariant();
        var r = Richiesta(new
        {
            Comando = "prova", DirectoryProva = dir, Archivio = archivio, ProjectId = "commessa-1", PianoSha256 = new string('a', 64),
            Piano = new { Formato = 1, Nome = "avvio", ArchivioMemoria = "memoria.zip", FormatoMemoria = "archivio_plcsim", Sha256Archivio = sha,
                TimeoutMs = 20000, AvviaProgramma = true,
                Passi = new object[] { new { Nome = "pulsante", Azione = "input", Area = "I", Offset = 0, Valori = new[] { 1, 2 } },
                                       new { Nome = "letto", Azione = "asserzione", Area = "I", Offset = 0, Valori = new[] { 1, 2 } } } },
        }, out _);
        var risposta = r.GetProperty("risposta");
        Assert.True(risposta.GetProperty("stato").GetString() == "superata", r.ToString());
        // Besides passing, the run must report that the instance was both shut down and
        // deregistered.
        Assert.Equal("spenta_e_deregistrata", risposta.GetProperty("pulizia").GetString());
    }

    [Fact]
    public void Comando_sconosciuto_risponde_ok_false()
    {
        // "scarica" is not a command of this bridge. The reply has ok false and the process exits
        // 1.
        var r = Richiesta(new { Comando = "scarica" }, out var codice);
        Assert.False(Processi.Ok(r));
        Assert.Equal(1, codice);
    }
}
