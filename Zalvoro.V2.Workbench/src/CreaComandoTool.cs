/*
 * Declares an operator command together with the contract the runtime uses to confirm it. The
 * target tag is resolved first. Command kind and minimum role are then parsed strictly: unknown
 * text fails, with no default in its place. A Comando is built, and a ContrattoComando is built
 * whose optional tags are resolved by the local TagFacoltativo. The store checks the pair with
 * ProvaContratto. Only when it reports no defects are the command added and its contract set, in
 * that order.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// Dichiara un comando operatore. Il garzone qui trova il tag per identificativo o per nome
/// come fa con gli altri strumenti, e il contratto viene provato prima di essere salvato.
/// 
/// Il rifiuto non perdona: una modalità sconosciuta è rifiutata, non sostituita con un'altra,
/// perché un comando dato in una modalità diversa da quella voluta finirebbe sempre nel lato
/// sbagliato, e qui sarebbe il lato delle macchine.
/// </summary>
public sealed class CreaComandoTool : IToolHandler
{
    private readonly AutomazioneStore _automazione;
    private readonly ProgettoScadaStore _modello;

    public CreaComandoTool(AutomazioneStore automazione, ProgettoScadaStore modello)
    {
        _automazione = automazione;
        _modello = modello;
        Definition = new ToolDefinition(
            "scada_crea_comando",
            "Dichiara un comando operatore su un tag scrivibile. Il ruolo minimo è almeno operatore, e viene verificato dal server prima del gateway verso il PLC: non basta nascondere un pulsante.",
            EffectClass.LocalWrite,
            [
                new ToolParameter("nome", "string", "Nome del comando.", true),
                new ToolParameter("tag", "string", "Identificativo o nome del tag da scrivere. Dev'essere Bool e scrivibile.", true),
                new ToolParameter("conferma_chiave", "string", "Chiave del testo di conferma.", true),
                new ToolParameter("genere", "string", "Livello | Impulso | Mailbox. Default Livello. Una modalità sconosciuta viene RIFIUTATA, non degradata.", false),
                new ToolParameter("ruolo_minimo", "string", "Operatore | Manutentore | Amministratore. Default Operatore.", false),
                new ToolParameter("tag_esito_fisico", "string", "Il tag in sola lettura che racconta che la cosa sta DAVVERO succedendo: un finecorsa, un contatto di marcia. Senza, il runtime non potrà mai dire che l'impianto si è mosso — una rilettura uguale non certifica una marcia.", false),
                new ToolParameter("tag_innesco", "string", "Solo Mailbox: il bit che dice alla macchina che c'è una richiesta. Scritto per ultimo.", false),
                new ToolParameter("tag_sequenza", "string", "Solo Mailbox: il numero della richiesta, perché l'ack sia attribuibile.", false),
                new ToolParameter("tag_ack", "string", "Solo Mailbox: dove la macchina rimanda indietro il numero preso in carico. In sola lettura.", false),
                new ToolParameter("tag_argomento", "string", "Solo Mailbox, facoltativo: il valore che accompagna la richiesta.", false),
                new ToolParameter("finestra_osservazione_ms", "integer", "Quanto si guarda il campo prima di dire «non confermato». Almeno tre periodi di lettura della CPU. Default 3000.", false),
            ]);
    }

    public ToolDefinition Definition { get; }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement args, CancellationToken ct)
    {
        var nomeTag = Args.Str(args, "tag", null);
        // Id lookup first, then name lookup within the current project, as in the other declaring
        // tools.
        var tag = _modello.TagPerId(nomeTag) ?? _modello.TagPerNome(ctx.Project.ProjectId, nomeTag);
        if (tag is null)
            return Task.FromResult(ToolResult.Failure($"Nessun tag '{nomeTag}' in questo progetto."));

        var testoGenere = Args.Str(args, "genere", "Livello");
        // Parsing ignores case. The failure lists every name of GenereComando so the caller can
        // retry with a valid one.
        if (!Enum.TryParse<GenereComando>(testoGenere, true, out var genere))
            return Task.FromResult(ToolResult.Failure(
                $"Modalità '{testoGenere}' sconosciuta: questo runtime sa eseguire {string.Join(", ", Enum.GetNames<GenereComando>())}. Non la sostituisco con un'altra."));

        var testoRuolo = Args.Str(args, "ruolo_minimo", "Operatore");
        // Same strict rule as for the kind: an unknown role is a failure, never replaced with
        // Operatore.
        if (!Enum.TryParse<Ruolo>(testoRuolo, true, out var ruolo))
            return Task.FromResult(ToolResult.Failure(
                $"Ruolo '{testoRuolo}' sconosciuto: i ruoli sono {string.Join(", ", Enum.GetNames<Ruolo>())}. Non lo sostituisco con un altro."));

        var comando = new Comando(
            Guid.NewGuid().ToString("n"),
            ctx.Project.ProjectId,
            Args.Str(args, "nome", null),
            genere,
            tag.TagId,
            ruolo,
            Args.Str(args, "conferma_chiave", null),
            ctx.Project.Revision);

        // Declared outside the try so the contract is still in scope for the check and the save
        // below.
        ContrattoComando contratto;
        try
        {
            // The TagFacoltativo calls run while the arguments are evaluated, inside this try.
            // Their ArgumentException is caught below just like one from the constructor.
            // Arguments are evaluated left to right, so the first unresolved tag, starting with
            // tag_innesco, gives the message.
            contratto = new ContrattoComando(
                comando.ComandoId,
                ctx.Project.ProjectId,
                TagFacoltativo("tag_innesco"),
                TagFacoltativo("tag_sequenza"),
                TagFacoltativo("tag_ack"),
                TagFacoltativo("tag_argomento"),
                TagFacoltativo("tag_esito_fisico"),
                true,
                Args.Int(args, "finestra_osservazione_ms", 3000),
                ctx.Project.Revision);
        }
        catch (ArgumentException ex)
        {
            return Task.FromResult(ToolResult.Failure(ex.Message));
        }

        // Each defect becomes "[Campo] Motivo", joined with " · ". For example, two defects read
        // "[tag_ack] … · [finestra] …". Any defect stops the save.
        var difetti = _automazione.ProvaContratto(comando, contratto);
        if (difetti.Count > 0)
            return Task.FromResult(ToolResult.Failure(
                string.Join(" · ", difetti.Select(d => $"[{d.Campo}] {d.Motivo}"))));

        // The command is added before its contract is set. If ImpostaContratto throws,
        // AggiungiComando has already run and a failure result is returned.
        try
        {
            _automazione.AggiungiComando(comando);
            _automazione.ImpostaContratto(contratto);
        }
        catch (ArgumentException ex)
        {
            return Task.FromResult(ToolResult.Failure(ex.Message));
        }

        return Task.FromResult(ToolResult.Success(
            new
            {
                id = comando.ComandoId,
                nome = comando.Nome,
                genere = comando.Genere.ToString(),
                tag = tag.Nome,
                ruoloMinimo = comando.RuoloMinimo.ToString(),
                esitoFisico = contratto.TagEsitoFisicoId is null ? null : _modello.TagPerId(contratto.TagEsitoFisicoId)?.Nome,
                avviso = contratto.TagEsitoFisicoId is null
                    ? "Nessun esito fisico dichiarato: il runtime potrà dire che ha scritto, mai che sia successo."
                    : null,
                nota = "Dichiarato nel progetto. Nessun comando è stato dato: questo descrive che cosa il runtime permetterà, a chi.",
            },
            null,
            null));

        // Resolves an optional tag argument to a tag id. It captures args and ctx from the
        // enclosing method.
        string? TagFacoltativo(string campo)
        {
            // The default of "" means a missing argument is treated like a blank one. Both give
            // null, meaning not declared.
            var valore = Args.Str(args, campo, "");
            if (string.IsNullOrWhiteSpace(valore))
                return null;

            // Same id-then-name resolution as the main tag.
            var trovato = (_modello.TagPerId(valore) ?? _modello.TagPerNome(ctx.Project.ProjectId, valore))?.TagId;
            // Thrown so that the enclosing try turns an unknown tag into a failure naming the
            // parameter and the value given.
            if (trovato is null)
                throw new ArgumentException($"Il parametro '{campo}' indica '{valore}', che non è un tag di questo progetto.");
            return trovato;
        }
    }
}
