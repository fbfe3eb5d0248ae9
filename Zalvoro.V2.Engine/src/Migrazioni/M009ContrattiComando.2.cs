namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// I contratti PLC dei comandi: l'innesco, la sequenza, l'eco della macchina, l'argomento e
/// l'esito che torna dal campo.
///
/// esito_attivo_vero dice se il tag d'esito e' vero a comando avvenuto (1) o falso (0).
/// La finestra e' per quanto si guarda il campo prima di dare per scontato che non si muove.
/// </summary>
public sealed class M009ContrattiComando : MigrazioneSql
{
    public override int Numero => 9;
    public override string Nome => "contratti PLC dei comandi: innesco, sequenza, ack, esito fisico";

    protected override string Sql => """
        CREATE TABLE IF NOT EXISTS contratti_comando (
            comando_id          TEXT PRIMARY KEY REFERENCES comandi(comando_id),
            project_id          TEXT NOT NULL REFERENCES projects(project_id),
            tag_innesco_id      TEXT REFERENCES tags(tag_id),    -- mailbox: «c'è una richiesta»
            tag_sequenza_id     TEXT REFERENCES tags(tag_id),    -- mailbox: il numero della richiesta
            tag_ack_id          TEXT REFERENCES tags(tag_id),    -- mailbox: l'eco della macchina
            tag_argomento_id    TEXT REFERENCES tags(tag_id),    -- mailbox: il valore che accompagna
            tag_esito_fisico_id TEXT REFERENCES tags(tag_id),    -- il segnale che torna dal campo
            esito_attivo_vero   INTEGER NOT NULL DEFAULT 1,
            finestra_ms         INTEGER NOT NULL DEFAULT 3000,   -- quanto si guarda il campo
            revisione           TEXT NOT NULL);
        """;
}
