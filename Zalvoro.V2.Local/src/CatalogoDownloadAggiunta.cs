/*
 * Adds a file to the downloads catalog. It first checks the type, the product, the title, the
 * version, that the source file exists, and that there is room on the data disk. It then copies
 * the file under a unique name, hashes the copy and renames it into place. Finally, it inserts the
 * catalog row in one store transaction and returns the new entry. Validation failures come back as
 * an EsitoAggiunta with a null entry and a message; copy and database errors are not caught.
 */
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// L'aggiunta di un file al catalogo dei download (<c>--download aggiungi</c>): il file si copia
/// nella cartella «download» dei dati con un nome ripulito, prima come «.parziale» e poi al suo
/// posto; la voce entra nel catalogo con taglia e impronta SHA-256 del file copiato.
/// </summary>
public static class CatalogoDownloadAggiunta
{
    public static EsitoAggiunta Aggiungi(this CatalogoDownload catalogo, string file, string radiceDati,
        string tipo, string prodotto, string titolo, string versione, string note, string aggiuntaDa,
        IClock? orologio = null)
    {
        // Only the two constant types are accepted. The product is stored in its normalized form,
        // not as typed.
        if (tipo is not (VoceDownload.Installer or VoceDownload.Libreria))
            return new EsitoAggiunta(null, "Il tipo è «installer» oppure «libreria» (--tipo).");
        if (CatalogoDownload.ProdottoNormale(prodotto) is not { } prodottoNormale)
            return new EsitoAggiunta(null, $"Prodotto «{prodotto}» sconosciuto: {string.Join(", ", CatalogoDownload.Prodotti)}.");
        if (string.IsNullOrWhiteSpace(titolo) || string.IsNullOrWhiteSpace(versione))
            return new EsitoAggiunta(null, "Servono il titolo (--titolo) e la versione (--versione).");
        if (!File.Exists(file))
            return new EsitoAggiunta(null, $"Il file «{file}» non c'è.");

        var cartella = CatalogoDownload.Cartella(radiceDati);
        Directory.CreateDirectory(cartella);
        long taglia = new FileInfo(file).Length;
        // The free space must cover the file plus CatalogoDownload.MargineLibero, measured on the
        // drive that holds the downloads folder.
        if (new DriveInfo(Path.GetFullPath(cartella)).AvailableFreeSpace < taglia + CatalogoDownload.MargineLibero)
            return new EsitoAggiunta(null, "Sul disco dei dati non resta spazio a sufficienza per questo file.");

        var id = Guid.NewGuid().ToString("N");
        var nomeFile = CatalogoDownload.NomeSicuro(file);
        // The first eight hex characters of a fresh GUID prefix the cleaned name, so two uploads
        // with the same name get different files on disk.
        var nomeSulDisco = id[..8] + "-" + nomeFile;
        var destinazione = Path.Combine(cartella, nomeSulDisco);
        var parziale = destinazione + ".parziale";
        // With overwrite set to false, a leftover ".parziale" file with the same name makes the
        // copy throw instead of being replaced.
        File.Copy(file, parziale, overwrite: false);
        string impronta;
        using (var fs = new FileStream(parziale, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            impronta = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
        // The copy only takes its final name after hashing. An interruption before this point
        // leaves just a ".parziale" file and no catalog row.
        File.Move(parziale, destinazione);

        var adesso = (orologio ?? new SystemClock()).Now;
        using (var store = new ZalvoroStore(Path.Combine(radiceDati, "zalvoro-v2.db")))
            store.InTransazione((cn, tx) =>
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO download_catalogo (voce_id, tipo, prodotto, titolo, versione, note, nome_file, file,
                                                   byte, sha256, aggiunta_il, aggiunta_da, tolta_il)
                    VALUES ($i, $t, $p, $ti, $v, $n, $nf, $f, $b, $s, $q, $d, '');
                    """;
                cmd.Parameters.AddWithValue("$i", id);
                cmd.Parameters.AddWithValue("$t", tipo);
                cmd.Parameters.AddWithValue("$p", prodottoNormale);
                cmd.Parameters.AddWithValue("$ti", titolo.Trim());
                cmd.Parameters.AddWithValue("$v", versione.Trim());
                cmd.Parameters.AddWithValue("$n", note.Trim());
                cmd.Parameters.AddWithValue("$nf", nomeFile);
                cmd.Parameters.AddWithValue("$f", nomeSulDisco);
                cmd.Parameters.AddWithValue("$b", taglia);
                cmd.Parameters.AddWithValue("$s", impronta);
                // The "O" round-trip format stores the timestamp with its full precision and
                // offset. The empty tolta_il marks the entry as not removed.
                cmd.Parameters.AddWithValue("$q", adesso.ToString("O"));
                cmd.Parameters.AddWithValue("$d", aggiuntaDa);
                return cmd.ExecuteNonQuery();
            });
        // An empty message means success. The entry is read back from the catalog by its new id.
        return new EsitoAggiunta(catalogo.Voce(id), "");
    }
}
