namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// L'ambito del permesso: a quali copie dell'impianto, a quali CPU e a quali operazioni vale.
///
/// Un ruolo non basta: un manutentore puo' configurare il banco di prova ma non il pacchetto
/// di produzione. L'ambito si aggiunge alla tabella `grants` come colonna JSON, vuota per i
/// permessi gia' esistenti.
/// </summary>
public sealed class M008AmbitoPermessi : MigrazioneSql
{
    public override int Numero => 8;
    public override string Nome => "ambito dei permessi: copia, CPU, operazioni";

    protected override string Sql =>
        "ALTER TABLE grants ADD COLUMN ambito_json TEXT NOT NULL DEFAULT '';";
}
