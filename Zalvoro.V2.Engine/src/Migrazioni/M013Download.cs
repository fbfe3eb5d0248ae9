/*
 * Creates the download catalogue and a log of downloads. download_catalogo holds one row per item:
 * its type, product, version, the file name as delivered, the stored file name, the size and the
 * SHA-256. A withdrawn item is marked by filling tolta_il, and its row stays. download_registro
 * appends one row per download attempt with who, which item, when, the outcome and the byte count.
 * It has no column for a network address or for the file content.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// I download dell'area riservata: il catalogo da cui si scarica e il registro di chi ha
/// scaricato che cosa.
///
/// Il catalogo è del portale e non del titolare: le due voci nascono con il prodotto
/// (l'installer completo, la libreria di PLC), il file lo carica lui e
/// l'archivio vive nella radice dati, fuori dalla cartella che le schede servono. Scrivere
/// il nome del file a mano, anziché caricarlo da qui, significherebbe scrivere un indirizzo
/// qualunque.
///
/// Il registro registra SOLO che cosa è successo: chi, che voce, quando, com'è andata. Mai
/// l'indirizzo di chi scarica e mai il contenuto di quello che scarica.
/// </summary>
public sealed class M013Download : MigrazioneSql
{
    /// <summary>
    /// Migration number 13.
    /// </summary>
    public override int Numero => 13;
    public override string Nome => "download dell'area riservata: catalogo e registro";

    /// <summary>
    /// The CHECK accepts only 'installer' and 'libreria', so an insert with any other tipo fails.
    /// download_registro uses AUTOINCREMENT, so n keeps rising and is never reused, even after old
    /// rows are deleted. Its voce_id has no foreign key to the catalogue, and it is indexed for
    /// per-item lookups. byte defaults to 0 when not supplied. The catalogue's byte and sha256 are
    /// NOT NULL, so an item can only be inserted once the file's size and digest are known.
    /// </summary>
    protected override string Sql =>
        "CREATE TABLE IF NOT EXISTS download_catalogo (\n" +
        "    voce_id     TEXT PRIMARY KEY,\n" +
        "    -- installer: ogni conto con l'indirizzo confermato; libreria: solo con una licenza\n" +
        "    -- valida. La regola sta in CatalogoDownload.Diritto, non qui.\n" +
        "    tipo        TEXT NOT NULL CHECK (tipo IN ('installer', 'libreria')),\n" +
        "    prodotto    TEXT NOT NULL,\n" +
        "    titolo      TEXT NOT NULL,\n" +
        "    versione    TEXT NOT NULL,\n" +
        "    note        TEXT NOT NULL DEFAULT '',\n" +
        "    -- Il nome con cui il file arriva a chi lo scarica: ripulito all'aggiunta.\n" +
        "    nome_file   TEXT NOT NULL,\n" +
        "    -- Il nome dentro la cartella «download» della radice dati. Mai un percorso.\n" +
        "    file        TEXT NOT NULL,\n" +
        "    byte        INTEGER NOT NULL,\n" +
        "    sha256      TEXT NOT NULL,\n" +
        "    aggiunta_il TEXT NOT NULL,\n" +
        "    aggiunta_da TEXT NOT NULL DEFAULT '',\n" +
        "    -- Vuoto finché è nel catalogo. Tolta: il file non c'è più, la riga resta.\n" +
        "    tolta_il    TEXT NOT NULL DEFAULT '');\n" +
        "\n" +
        "-- Soli metadati: chi, che cosa, quando, com'è andata. Nessun indirizzo IP e nessun\n" +
        "-- contenuto: per rispondere a «chi ha preso la libreria» non servono.\n" +
        "CREATE TABLE IF NOT EXISTS download_registro (\n" +
        "    n        INTEGER PRIMARY KEY AUTOINCREMENT,\n" +
        "    voce_id  TEXT NOT NULL,\n" +
        "    conto_id TEXT NOT NULL,\n" +
        "    email    TEXT NOT NULL,\n" +
        "    quando   TEXT NOT NULL,\n" +
        "    esito    TEXT NOT NULL,\n" +
        "    byte     INTEGER NOT NULL DEFAULT 0);\n" +
        "\n" +
        "CREATE INDEX IF NOT EXISTS ix_download_registro_voce ON download_registro(voce_id);";
}
