namespace Zalvoro.V2.Commerce;

using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

/// <summary>
/// Il catalogo dei file che il portale serve — gli installer, la libreria di lavoro — e lo
/// scaricamento, con i controlli del diritto: l'indirizzo confermato o una licenza valida,
/// per il software prodotto; una licenza valida, per la libreria; il titolare, sempre.
///
/// Il file non vive nella base: vive a fianco, in <c>&lt;dati&gt;/download/</c>. Il catalogo,
/// nel database, è solo l'indice — nome, taglia, impronta, prodotto, versione —, e il registro
/// «chi ha scaricato cosa e quando». Se la riga non c'è, il file non esiste per il portale,
/// per quanto sia sul server.
/// </summary>
public sealed class CatalogoDownload(ZalvoroStore store, IClock clock, Verifiche verifiche)
{
    /// <summary>La cartella dei file, dentro la cartella dati.</summary>
    public const string NomeCartella = "download";

    /// <summary>Gli esiti scritti nel registro.</summary>
    public const string Consegnato = "consegnato", Interrotto = "interrotto";

    /// <summary>Le ragioni di un diniego — le stesse che legge chi ha ricevuto la risposta.</summary>
    public const string NegatoIndirizzo = "negato: indirizzo non confermato";
    public const string NegatoLicenza = "negato: nessuna licenza valida", FileMancante = "file mancante sul server", FileDiverso = "file sul server di lunghezza diversa dal catalogo", FileNonLeggibile = "file non leggibile sul server";

    /// <summary>Il testo letto da chi non ha ancora l'indirizzo confermato.</summary>
    public const string SenzaIndirizzo = """
        Qui gli installer si scaricano con l'indirizzo email confermato, o con una licenza valida: apri il link che ti abbiamo mandato quando ti sei iscritto, o fattelo rimandare da qui sopra.
        """;

    /// <summary>Per chi l'indirizzo non può nemmeno confermarlo: il portale non manda posta.</summary>
    public const string SenzaIndirizzoNePosta = """
        Qui gli installer si scaricano con l'indirizzo email confermato, o con una licenza valida, e questo portale adesso non può mandare l'email di conferma. Scrivici e lo sistemiamo.
        """;

    /// <summary>Il testo letto da chi non ha licenza né indirizzo.</summary>
    public const string SenzaLicenza = """
        Le librerie sono per chi ha una licenza valida di Zalvoro o di Quaravia: pagata, o una prova di Zalvoro in corso. Questo conto adesso non ne ha una.
        """;

    /// <summary>Il testo letto da chi preme sul bottone di un file che il catalogo annuncia ma il server non ha.</summary>
    public const string NonDisponibile = "Questo file adesso non è sul server come dovrebbe: chi gestisce il portale lo vede segnalato nel suo pannello.";

    /// <summary>
    /// qualche centinaio di MB oltre la taglia del file che si sta caricando, come margine: a
    /// saturarlo non fa in tempo una consegna della normalità, e il caricamento finisce prima
    /// di toccarlo.
    /// </summary>
    public const long MargineLibero = 512L * 1024 * 1024;

    /// <summary>Il suffisso dei file ancora in caricamento.</summary>
    const string Parziale = ".parziale";
    const string Colonne = """
        voce_id, tipo, prodotto, titolo, versione, note, nome_file, file, byte, sha256,
        aggiunta_il, aggiunta_da, tolta_il
        """;

    /// <summary>La cartella dove stanno i file, dentro la cartella dati.</summary>
    public static string Cartella(string radiceDati) => Path.Combine(radiceDati, NomeCartella);

    /// <summary>
    /// Il diritto su una voce del catalogo, dati il conto e — se già nota — la validità della
    /// sua licenza. Il titolare ha sempre diritto, in ogni caso.
    /// </summary>
    public DirittoDownload Diritto(Conto conto, VoceDownload voce, bool postaConfigurata = true, bool? licenzaValida = null)
    {
        if (!conto.Attivo) return new DirittoDownload(false, "Questo conto è bloccato.", "bloccato");
        if (conto.Ruolo == "titolare") return DirittoDownload.Concesso;

        var licenza = licenzaValida ?? LicenzaValida(conto.ContoId);
        // la libreria vuole una licenza, l'installer si accontenta anche dell'indirizzo confermato
        if (voce.Tipo == "libreria") return licenza ? DirittoDownload.Concesso : new(false, SenzaLicenza, "licenza");
        return licenza || verifiche.Verificato(conto.ContoId) ? DirittoDownload.Concesso
            : new(false, postaConfigurata ? SenzaIndirizzo : SenzaIndirizzoNePosta, "indirizzo");
    }

    /// <summary>Se questo conto ha, adesso, una licenza valida — pagata, o una prova in corso.</summary>
    public bool LicenzaValida(string contoId)
    {
        var adesso = clock.Now;
        return store.InLettura(cn =>
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = """
                SELECT scade_il, tolleranza_gg, prova FROM licenze
                 WHERE conto_id = $c AND revocata_il = '';
                """;
            cmd.Parameters.AddWithValue("$c", contoId);
            using var r = cmd.ExecuteReader();
            var licenze = new List<(string? Scade, int Tolleranza, bool Prova)>();
            while (r.Read()) licenze.Add((r.GetString(0), r.GetInt32(1), r.GetInt32(2) != 0));
            return licenze;
        }).Any(l => string.IsNullOrWhiteSpace(l.Scade)
            || adesso <= DateTimeOffset.Parse(l.Scade!).AddDays(l.Prova ? 0 : Math.Max(0, l.Tolleranza)));
    }

    /// <summary>Un identificativo di voce: 32 caratteri esadecimali minuscoli.</summary>
    public static bool IdentificativoBuono(string? id)
        => id is { Length: 32 } && id.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9');

    /// <summary>I prodotti ufficiali dell'azienda, nella grafia con cui si mostrano.</summary>
    public static readonly IReadOnlyList<string> Prodotti = ["Zalvoro", "Quaravia", "Quaravia Client"];

    /// <summary>Il prodotto come l'azienda lo scrive, o <c>null</c> se non è uno dei suoi.</summary>
    public static string? ProdottoNormale(string? prodotto)
    {
        var p = (prodotto ?? "").Replace("-", " ").Replace("_", " ").Trim();
        if (p.Equals("QuaraviaClient", StringComparison.OrdinalIgnoreCase)) p = "Quaravia Client";
        return Prodotti.FirstOrDefault(x => x.Equals(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Un nome di file ripulito da quel che contiene di troppo — accenti, spazi, apici:
    /// lettere, cifre, punti, trattini e sottolineati, e basta.
    /// </summary>
    public static string NomeSicuro(string nome)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in Path.GetFileName(nome ?? ""))
            sb.Append(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '-' or '_' ? c : '-');
        var pulito = sb.ToString();
        while (pulito.Contains("--", StringComparison.Ordinal)) pulito = pulito.Replace("--", "-", StringComparison.Ordinal);
        pulito = pulito.Trim('.', '-');
        if (pulito.Length > 120) pulito = pulito[^120..].TrimStart('.', '-');
        return pulito == "" ? "file" : pulito;
    }

    /// <summary>Le voci del catalogo — di default, solo quelle ancora in vita.</summary>
    public IReadOnlyList<VoceDownload> Elenco(bool ancheTolte = false) => store.InLettura(cn =>
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"""
            SELECT {Colonne} FROM download_catalogo
             WHERE ($tutte = 1 OR tolta_il = '')
             ORDER BY tipo, prodotto, aggiunta_il DESC;
            """;
        cmd.Parameters.AddWithValue("$tutte", ancheTolte ? 1 : 0);
        using var r = cmd.ExecuteReader();
        var res = new List<VoceDownload>();
        while (r.Read()) res.Add(DallaRiga(r));
        return res;
    });

    /// <summary>
    /// La prima immagine per la Raspberry Pi abbastanza recente — o, se nel catalogo non ce n'è
    /// nessuna, nessuna.
    /// </summary>
    public VoceDownload? ImmagineDellaScatola()
        => Elenco().FirstOrDefault(v => v.Prodotto == "Quaravia" && v.NomeFile.Contains("raspberry", StringComparison.OrdinalIgnoreCase)
            && Almeno(v.Versione, "2.28.0"));

    /// <summary>Se la versione di una riga del catalogo regge il confronto 2.30.1 &gt;= 2.28.0.</summary>
    public static bool Almeno(string versione, string minima)
    {
        var m = System.Text.RegularExpressions.Regex.Match(versione ?? "", @"\d+(\.\d+){1,3}");
        return m.Success && Version.TryParse(m.Value, out var v) && Version.TryParse(minima, out var m0) && v >= m0;
    }

    /// <summary>Una voce per identificativo, o <c>null</c>.</summary>
    public VoceDownload? Voce(string id)
    {
        if (!IdentificativoBuono(id)) return null;
        return store.InLettura(cn =>
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT {Colonne} FROM download_catalogo WHERE voce_id = $i;";
            cmd.Parameters.AddWithValue("$i", id);
            using var r = cmd.ExecuteReader();
            return r.Read() ? DallaRiga(r) : null;
        });
    }

    /// <summary>Il percorso del file di questa voce — <c>null</c> se il file, di fatto, non c'è più.</summary>
    public static string? Percorso(VoceDownload voce, string radiceDati)
    {
        var p = PercorsoDentro(voce, radiceDati);
        return p is not null && File.Exists(p) ? p : null;
    }

    /// <summary>
    /// Il percorso del file, controllato: il nome nel catalogo non può puntare fuori dalla
    /// cartella (<c>../</c>, separatori, e ogni altra confusione restano fuori).
    /// </summary>
    static string? PercorsoDentro(VoceDownload voce, string radiceDati)
    {
        var cartella = Path.GetFullPath(Cartella(radiceDati));
        var percorso = Path.GetFullPath(Path.Combine(cartella, voce.File));
        if (!percorso.StartsWith(cartella + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || Path.GetFileName(percorso) != voce.File) return null;
        return percorso;
    }

    /// <summary>
    /// Apre il file per la lettura e controlla, sul descrittore aperto, che abbia ancora la
    /// taglia scritta nel catalogo. Il chiamante chiude il flusso; confrontare la taglia sul
    /// percorso e poi aprirlo lascerebbe in mezzo la finestra in cui il file cambia tra i due
    /// passaggi.
    /// </summary>
    public static (FileStream? File, string Errore) Apri(VoceDownload voce, string radiceDati)
    {
        var percorso = PercorsoDentro(voce, radiceDati);
        if (percorso is null) return (null, FileMancante);
        FileStream fs;
        try { fs = new FileStream(percorso, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return (null, FileMancante); }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException) { return (null, FileNonLeggibile); }
        if (fs.Length != voce.Byte)
        {
            fs.Dispose();
            return (null, FileDiverso);
        }
        return (fs, "");
    }

    /// <summary>Se il file della voce, adesso sul server, è quello che il catalogo promette — o perché no.</summary>
    public static string ProblemaDelFile(VoceDownload voce, string radiceDati)
    {
        var (fs, errore) = Apri(voce, radiceDati);
        fs?.Dispose();
        return errore;
    }

    /// <summary>
    /// I file nella cartella che il catalogo non conosce: gli installer in disuso, la ISO
    /// residua di un'immagine, quello che il caricamento non ha finito.
    /// <b>Non si tolgono mai da soli</b>.
    /// </summary>
    public IReadOnlyList<(string Nome, long Byte)> Orfani(string radiceDati)
    {
        var cartella = Cartella(radiceDati);
        if (!Directory.Exists(cartella)) return [];
        var nominati = Elenco().Select(v => v.File).ToHashSet(StringComparer.Ordinal);
        return new DirectoryInfo(cartella).EnumerateFiles()
            .Where(f => !nominati.Contains(f.Name))
            .OrderBy(f => f.Name, StringComparer.Ordinal)
            .Select(f => (f.Name, f.Length)).ToArray();
    }

    /// <summary>Lo spazio libero sul disco che ospita la cartella.</summary>
    static long SpazioLiberoVero(string cartella)
        => new DriveInfo(Path.GetFullPath(cartella)).AvailableFreeSpace;

    /// <summary>
    /// Toglie i file <c>*.parziale</c> più vecchi di un'ora, rimasti da caricamenti interrotti.
    /// </summary>
    static void PulisciParziali(string cartella)
    {
        foreach (var f in new DirectoryInfo(cartella).EnumerateFiles("*" + Parziale))
            if (DateTime.UtcNow - f.LastWriteTimeUtc >= TimeSpan.FromHours(1))
                try { f.Delete(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>L'impronta SHA-256 di un file sul percorso dato, in esadecimale minuscolo.</summary>
    static string Impronta(string percorso)
    {
        using var fs = new FileStream(percorso, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Si toglie una voce dal catalogo (data nel campo) e si toglie il file, se è lì. La riga
    /// resta, per chi ha già scaricato e per il registro.
    /// </summary>
    public (bool Ok, string Esito) Togli(string id, string radiceDati)
    {
        var voce = Voce(id);
        if (voce is null) return (false, $"Nessuna voce «{id}» nel catalogo. «--download elenco» le mostra.");
        if (!voce.NelCatalogo)
            return (false, $"«{voce.Titolo} {voce.Versione}» è già stata tolta il {DataItaliana.Di(voce.ToltaIl!.Value)}.");

        store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE download_catalogo SET tolta_il = $q WHERE voce_id = $i AND tolta_il = '';";
            cmd.Parameters.AddWithValue("$i", voce.VoceId);
            cmd.Parameters.AddWithValue("$q", clock.Now.ToString("O"));
            return cmd.ExecuteNonQuery();
        });

        var percorso = Percorso(voce, radiceDati);
        if (percorso is null) return (true, "Tolta dal catalogo; il file non c'era già più sul server. La riga resta, per il registro.");
        try { File.Delete(percorso); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (true, $"Tolta dal catalogo, ma il file «{percorso}» non si è potuto cancellare: {e.Message}");
        }
        return (true, "");
    }

    /// <summary>Si registra un tentativo di scaricamento — riuscito, o no, e perché.</summary>
    public void Registra(VoceDownload voce, Conto conto, string esito, long byte_ = 0)
    {
        store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO download_registro (voce_id, conto_id, email, quando, esito, byte)
                VALUES ($v, $c, $e, $q, $x, $b);
                """;
            cmd.Parameters.AddWithValue("$v", voce.VoceId);
            cmd.Parameters.AddWithValue("$c", conto.ContoId);
            cmd.Parameters.AddWithValue("$e", conto.Email);
            cmd.Parameters.AddWithValue("$q", clock.Now.ToString("O"));
            cmd.Parameters.AddWithValue("$x", esito);
            cmd.Parameters.AddWithValue("$b", byte_);
            return cmd.ExecuteNonQuery();
        });
    }

    /// <summary>Le ultime voci del registro — il più recente in cima.</summary>
    public IReadOnlyList<ScaricamentoRegistrato> Registro(int quante = 500) => store.InLettura(cn =>
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            SELECT n, voce_id, conto_id, email, quando, esito, byte
              FROM download_registro ORDER BY n DESC LIMIT $l;
            """;
        cmd.Parameters.AddWithValue("$l", Math.Max(1, quante));
        using var r = cmd.ExecuteReader();
        var res = new List<ScaricamentoRegistrato>();
        while (r.Read())
            res.Add(new(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3),
                DateTimeOffset.Parse(r.GetString(4)), r.GetString(5), r.GetInt64(6)));
        return res;
    });

    static VoceDownload DallaRiga(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
        r.GetString(5), r.GetString(6), r.GetString(7), r.GetInt64(8), r.GetString(9),
        DateTimeOffset.Parse(r.GetString(10)), r.GetString(11),
        string.IsNullOrEmpty(r.GetString(12)) ? null : DateTimeOffset.Parse(r.GetString(12)));
}
