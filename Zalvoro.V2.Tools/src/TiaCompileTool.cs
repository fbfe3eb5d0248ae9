/*
 * Compiles the CPU software of the connected project and reports errors, warnings and messages. It
 * first resolves the session and refuses any session whose project is not a working copy, so
 * Compila is reached only for a working copy. Only then does it call Compila with the optional
 * errors-only flag and device id. Environment failures raised as InvalidOperationException at
 * either step become tool failures. A compilation counts as clean on zero errors regardless of
 * warnings, and that one flag drives the outcome text, the work status and the note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public sealed class TiaCompileTool : IToolHandler
{
    IAmbienteTia ambiente;

    public TiaCompileTool(IAmbienteTia env)
    {
        ambiente = env;
        Definition = new ToolDefinition(
            "tia_compila",
            "Compila il software della CPU nel progetto collegato. Restituisce errori e avvisi, con gli errori per primi. "
            + "Una compilazione riuscita è una compilazione: non è un'installazione, non è un collaudo e non avvia nessun trasferimento.",
            EffectClass.EngineeringOffline,
            new[]
            {
                new ToolParameter("solo_errori", "boolean", "Lascia fuori avvisi e informazioni. "
                    + "Su una CPU vera le informazioni sulla configurazione hardware sono centinaia: chiedilo quando stai correggendo.", false),
                new ToolParameter("id_dispositivo", "string", "Identificativo della CPU, come lo restituisce tia_elenca_dispositivi. Obbligatorio quando il progetto ha piu' di una CPU.", false),
            });
    }

    public ToolDefinition Definition { get; }

    // Un progetto puo' contare piu' CPU: il JSON deve nominare quella da leggere.
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments) =>
        Bersaglio.Di(ambiente, project.ProjectId, arguments);

    /// <summary>
    /// Returns an empty fingerprint, as the read-only listing tools do.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        TiaSession sessione;
        try { sessione = ambiente.Require(ctx.Project.ProjectId); }
        catch (InvalidOperationException ex) { return Task.FromResult(ToolResult.Failure(ex.Message)); }

        // La sessione condivisa puo' aver aperto qualunque progetto dell'utente. Compilare
        // il progetto VERO e' proprio cio' che il vincolo di progetto esiste per impedire:
        // "mai progetto reale" non vale solo al download.
        if (!sessione.IsWorkingCopy)
        {
            return Task.FromResult(ToolResult.Failure(
                $"La sessione collegata (PID {sessione.Pid}) ha aperto '{sessione.ProjectPath}', che non risulta una copia di lavoro. "
              + "Usa tia_prepara_copia e poi compila nella sessione restituita."));
        }

        CompileOutcome esito;
        // Runs only after the working-copy check has passed; errors-only defaults to false, so
        // warnings and informational messages are included unless the caller asks otherwise.
        try { esito = ambiente.Compila(ctx.Project.ProjectId, Args.Bool(a, "solo_errori", false), Args.Str(a, "id_dispositivo", "")); }
        catch (InvalidOperationException ex) { return Task.FromResult(ToolResult.Failure(ex.Message)); }

        // Warnings play no part here: 0 errors with 12 warnings still counts as a successful
        // compilation.
        bool pulita = esito.Errors == 0;

        // messaggi uses the structured Dettagli entries when they are present and non-empty;
        // otherwise each plain string in Messages becomes an entry with empty status and location.
        // messaggiInTutto takes QuantiInTutto when it is positive and otherwise falls back to the
        // number of plain Messages. idDispositivo echoes the argument, empty when it was not
        // given.
        return Task.FromResult(ToolResult.Success(new
        {
            simulato = ambiente.Simulato,
            pid = sessione.Pid,
            percorsoProgetto = sessione.ProjectPath,
            versioneTia = sessione.Version,
            improntaSessione = sessione.Fingerprint,
            idDispositivo = Args.Str(a, "id_dispositivo", ""),
            esito = pulita ? "compilazione riuscita" : "compilazione fallita",
            errori = esito.Errors,
            avvisi = esito.Warnings,
            messaggi = (esito.Dettagli is { Count: > 0 })
                ? esito.Dettagli.Select(d => new
                {
                    stato = d.Stato,
                    dove = d.Dove,
                    testo = d.Testo,
                }).ToArray()
                : esito.Messages.Select(m => new { stato = "", dove = "", testo = m }).ToArray(),
            messaggiInTutto = esito.QuantiInTutto > 0 ? esito.QuantiInTutto : esito.Messages.Count,
            troncato = esito.Troncato,
            // Lo stato va provato da questo output. Mai "Verified".
            statoDelLavoro = pulita ? "Compiled" : "Implemented",
            nota = pulita
                ? "Compilato con 0 errori. NON installato sulla CPU, NON collaudato. Nessun trasferimento è stato avviato e nessuno verrà avviato da solo."
                : "Correggi gli errori indicati e ricompila. Non aggirare l'errore rimuovendo il controllo.",
        }, Onesta.Provenienza(ambiente, $"compilazione PID {sessione.Pid}"), null));
    }
}
