/*
 * Runs the program's command-line entry points in process and checks their exit codes, 0 for
 * success and 2 for refused or incomplete commands. It also checks their effect on files and on
 * the download catalog.
 */
using Zalvoro.V2.Local;

namespace Zalvoro.V2.Local.Tests;

public class ComandiTests
{
    [Fact]
    public void LaChiaveDelleLicenze_NonSiSovrascrive()
    {
        var cartella = Directory.CreateTempSubdirectory("zalvoro-chiave-").FullName;
        var file = Path.Combine(cartella, "chiave-licenze.env");
        // The first run writes a file that starts with the key variable name and '='. A second run
        // on the same path returns 2 and leaves the content unchanged.
        Assert.Equal(0, Program.Main(["--genera-chiavi-licenze", file]));
        var prima = File.ReadAllText(file);
        Assert.StartsWith("ZALVORO_CHIAVE_LICENZE=", prima);
        Assert.Equal(2, Program.Main(["--genera-chiavi-licenze", file]));
        Assert.Equal(prima, File.ReadAllText(file));
        Directory.Delete(cartella, true);
    }

    [Fact]
    public void IComandiDelServer_SonoRaggiunti()
    {
        Assert.Equal(0, Program.Main(["--stripe", "aiuto"]));
        Assert.Equal(0, Program.Main(["--fatture", "aiuto"]));
        // Called without the arguments it needs, this command returns 2, which still shows it was
        // routed to its handler.
        Assert.Equal(2, Program.Main(["--verifica-aggiornamento"]));
    }
}

public class DownloadDaRigaDiComandoTests
{
    [Fact]
    public void AggiungiMetteIlFileNelCatalogo_ERifiutaUnTipoSconosciuto()
    {
        var dati = Directory.CreateTempSubdirectory("zalvoro-download-").FullName;
        // Opening and disposing the store creates the database file in the data folder before the
        // command uses it.
        new Zalvoro.V2.Engine.ZalvoroStore(Path.Combine(dati, "zalvoro-v2.db")).Dispose();
        var file = Path.Combine(dati, "Installa Zalvoro.exe");
        File.WriteAllText(file, "contenuto dell'installatore");
        var uscita = new StringWriter();
        var errori = new StringWriter();

        // The type 'manuale' is refused with exit 2. The same call with type 'installer' succeeds
        // and prints the new entry's id on the output writer.
        Assert.Equal(2, DownloadDaRigaDiComando.Esegui(["--download", "aggiungi", file, "--tipo", "manuale",
            "--prodotto", "Zalvoro", "--titolo", "Installatore", "--versione", "2.30.0", "--dati", dati], uscita, errori, null, false));
        Assert.Equal(0, DownloadDaRigaDiComando.Esegui(["--download", "aggiungi", file, "--tipo", "installer",
            "--prodotto", "zalvoro", "--titolo", "Installatore", "--versione", "2.30.0", "--dati", dati], uscita, errori, null, false));
        var id = uscita.ToString().Trim();

        var elenco = new StringWriter();
        Assert.Equal(0, DownloadDaRigaDiComando.Esegui(["--download", "elenco", "--dati", dati], elenco, errori, null, false));
        // A listing line holds the id, two spaces, the type and the product; the product given as
        // lower case 'zalvoro' is listed capitalized.
        Assert.Contains(id + "  installer Zalvoro", elenco.ToString());
        Assert.Contains("nel catalogo", elenco.ToString());
        Assert.DoesNotContain("ORFANO", elenco.ToString());
        // Pooled SQLite connections keep the database file open, so the pools are cleared before
        // the folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(dati, true);
    }
}
