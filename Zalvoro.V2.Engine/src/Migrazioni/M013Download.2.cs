/*
 * Migration 13 creates the download catalogue and the download log. Unlike the other migrations,
 * its SQL is built from concatenated literals, each ending in CRLF. The SQL comment lines inside
 * the string depend on that line break: without it, the next column definition would fall inside
 * the -- comment and disappear from the table. The log's voce_id has no foreign key, so log rows
 * do not depend on a catalogue row.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// I download dell'area riservata: il catalogo dei file scaricabili e il registro di chi li ha
/// presi.
///
/// Una voce tolta dal catalogo resta come riga, con la data. Il registro tiene soli metadati:
/// nessun indirizzo IP e nessun contenuto.
/// </summary>
public sealed class M013Download : MigrazioneSql
{
    public override int Numero => 13;
    public override string Nome => "download dell'area riservata: catalogo e registro";

    /// <summary>
    /// The CHECK rejects any tipo other than installer or libreria when the row is inserted.
    /// Removed entries keep their row with tolta_il set, so a log row's voce_id can still be
    /// matched to its title. n is AUTOINCREMENT, so log numbers are never reused after a delete.
    /// byte defaults to 0 when no size is given.
    /// </summary>
    protected override string Sql =>
        "CREATE TABLE IF NOT EXISTS download_catalogo (\r\n" +
        "    voce_id     TEXT PRIMARY KEY,\r\n" +
        "    -- installer: ogni conto con l'indirizzo confermato; libreria: solo con una licenza\r\n" +
        "    -- valida. La regola sta in CatalogoDownload.Diritto, non qui.\r\n" +
        "    tipo        TEXT NOT NULL CHECK (tipo IN ('installer', 'libreria')),\r\n" +
        "    prodotto    TEXT NOT NULL,\r\n" +
        "    titolo      TEXT NOT NULL,\r\n" +
        "    versione    TEXT NOT NULL,\r\n" +
        "    note        TEXT NOT NULL DEFAULT '',\r\n" +
        "    -- Il nome con cui il file arriva a chi lo scarica: ripulito all'aggiunta.\r\n" +
        "    nome_file   TEXT NOT NULL,\r\n" +
        "    -- Il nome dentro la cartella «download» della radice dati. Mai un percorso.\r\n" +
        "    file        TEXT NOT NULL,\r\n" +
        "    byte        INTEGER NOT NULL,\r\n" +
        "    sha256      TEXT NOT NULL,\r\n" +
        "    aggiunta_il TEXT NOT NULL,\r\n" +
        "    aggiunta_da TEXT NOT NULL DEFAULT '',\r\n" +
        "    -- Vuoto finché è nel catalogo. Tolta: il file non c'è più, la riga resta.\r\n" +
        "    tolta_il    TEXT NOT NULL DEFAULT '');\r\n" +
        "\r\n" +
        "-- Soli metadati: chi, che cosa, quando, com'è andata. Nessun indirizzo IP e nessun\r\n" +
        "-- contenuto: per rispondere a «chi ha preso la libreria» non servono.\r\n" +
        "CREATE TABLE IF NOT EXISTS download_registro (\r\n" +
        "    n        INTEGER PRIMARY KEY AUTOINCREMENT,\r\n" +
        "    voce_id  TEXT NOT NULL,\r\n" +
        "    conto_id TEXT NOT NULL,\r\n" +
        "    email    TEXT NOT NULL,\r\n" +
        "    quando   TEXT NOT NULL,\r\n" +
        "    esito    TEXT NOT NULL,\r\n" +
        "    byte     INTEGER NOT NULL DEFAULT 0);\r\n" +
        "\r\n" +
        "CREATE INDEX IF NOT EXISTS ix_download_registro_voce ON download_registro(voce_id);";
}
