/*
 * Checks the package builder against the package verifier using the same sample content. The
 * content has three project files and one text file. A package built from it must verify with no
 * faults and list four assets in its manifest. Two builds written to different paths must produce
 * the same SHA-256. A file starting with a byte-order mark must still verify. An entry added to
 * the zip after building must be reported as the only fault.
 */
using System.IO.Compression;
using Zalvoro.V2.Pacchetto;

namespace Zalvoro.V2.Scada.Tests;

public sealed class PacchettoTests : IDisposable
{
    /// <summary>
    /// The folder is created once per test instance and deleted in `Dispose`, so each test's zip
    /// files stay separate.
    /// </summary>
    private readonly string _cartella = Directory.CreateTempSubdirectory("zalvoro-pacchetto-").FullName;

    public void Dispose() => Directory.Delete(_cartella, true);

    // I file nella forma in cui li scrive costruisci_pacchetto.
    private static ContenutoPacchetto Contenuto() => new(
        "p", "Prova", "r1", "1.0.0", ["S7"], "abc", "r1", ["it"], ["Operatore"], 2, 0, 1, 0,
        new Dictionary<string, string>
        {
            ["progetto/tag.json"] = """
                [{"Nome":"Pompa_Cmd","Tipo":"Bool","Indirizzo":"DB1.DBX0.2","dispositivo":"plc","accesso":"LetturaScrittura","origine":"Plc","scadutoDopo":2000,"unita":""},
                 {"Nome":"Pompa_Marcia","Tipo":"Bool","Indirizzo":"DB1.DBX0.0","dispositivo":"plc","accesso":"Lettura","origine":"Plc","scadutoDopo":2000,"unita":""}]
                """,
            ["progetto/dispositivi.json"] = """
                [{"id":"plc","nome":"PLC_1","genere":"Plc","driver":"S7","recapiti":[{"host":"127.0.0.1","porta":102,"rack":0,"slot":1,"polling":500,"scadutoDopo":2000}]}]
                """,
            ["progetto/comandi.json"] = """
                [{"nome":"Pompa_Marcia","genere":"Livello","tag":"Pompa_Cmd","ruoloMinimo":"Operatore","confermaChiave":"comando.conferma",
                  "contratto":{"innesco":null,"sequenza":null,"ack":null,"argomento":null,"esito":"Pompa_Marcia","esitoAttivoQuandoVero":true,"finestraOsservazioneMs":3000}}]
                """,
            ["testi/it.json"] = """{"comando.conferma":"Avviare la pompa?"}""",
        });

    [Fact]
    public void IlPacchettoCostruitoPassaLaVerificaEDueCostruzioniSonoUguali()
    {
        // The two builds differ only in output file name. Equal hashes show that the bytes do not
        // depend on the path or on the time of each build.
        var primo = Costruttore.Costruisci(Contenuto(), Path.Combine(_cartella, "a.zip"), "Zalvoro");
        var secondo = Costruttore.Costruisci(Contenuto(), Path.Combine(_cartella, "b.zip"), "Zalvoro");

        var esito = Verificatore.Verifica(primo.Percorso, "1.0.0");

        Assert.Empty(esito.Guasti);
        Assert.True(esito.Valido);
        // Four assets, one for each entry in the content dictionary.
        Assert.Equal(4, esito.Manifest!.Asset.Count);
        Assert.Equal(primo.Sha256, secondo.Sha256);
    }

    [Fact]
    public void UnFileCheIniziaColBomPassaLaVerifica()
    {
        var contenuto = Contenuto();
        // The dictionary is copied before adding, so the shared sample content is left unchanged.
        contenuto = contenuto with { File = new Dictionary<string, string>(contenuto.File) { ["testi/en.json"] = "\uFEFF{}" } };
        var fatto = Costruttore.Costruisci(contenuto, Path.Combine(_cartella, "a.zip"), "Zalvoro");

        var esito = Verificatore.Verifica(fatto.Percorso, "1.0.0");

        Assert.Empty(esito.Guasti);
    }

    [Fact]
    public void UnFileNonDichiaratoNelManifestoFaRifiutareIlPacchetto()
    {
        var fatto = Costruttore.Costruisci(Contenuto(), Path.Combine(_cartella, "a.zip"), "Zalvoro");
        // Update mode adds the entry to the already built archive without updating its manifest,
        // so the archive holds a file the manifest does not list.
        using (var zip = ZipFile.Open(fatto.Percorso, ZipArchiveMode.Update))
        using (var scrittura = new StreamWriter(zip.CreateEntry("progetto/intruso.json").Open()))
            scrittura.Write("{}");

        var esito = Verificatore.Verifica(fatto.Percorso, "1.0.0");

        Assert.False(esito.Valido);
        // `Assert.Single` also proves that the added entry is the only fault reported.
        Assert.Equal("progetto/intruso.json", Assert.Single(esito.Guasti).Campo);
    }
}
