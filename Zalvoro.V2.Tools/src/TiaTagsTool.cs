/*
 * Lists the variable tables of the connected PLC, or a single table, with each tag filtered by a
 * substring over name, address or comment. Offset and limit count across all tables together, not
 * per table, so paging walks the tags in table order as one sequence. totale counts every matching
 * tag before paging. troncato records whether a matching tag was left out because the limit ran
 * out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public sealed class TiaTagsTool : IToolHandler
{
    IAmbienteTia ambiente;

    public TiaTagsTool(IAmbienteTia env)
    {
        ambiente = env;
        Definition = new ToolDefinition(
            "tia_elenca_variabili",
            "Elenca le tabelle delle variabili del PLC collegato, con nome, tipo, indirizzo e commento di ogni tag. "
            + "Da usare prima di scrivere un blocco che nomina segnali, e quando la compilazione dice che un operando non e' dichiarato.",
            EffectClass.EngineeringOffline,
            new[]
            {
                new ToolParameter("id_dispositivo", "string", "Identificativo della CPU, come lo restituisce tia_elenca_dispositivi. Obbligatorio quando il progetto ha piu' di una CPU.", false),
                new ToolParameter("tabella", "string", "Una sola tabella per nome. Vuoto per tutte.", false),
                new ToolParameter("filtro", "string", "Sottostringa facoltativa per filtrare per nome, indirizzo o commento del tag.", false),
                new ToolParameter("limite", "integer", "Numero massimo di variabili da restituire in totale (predefinito 1000, 0 = tutte).", false),
                new ToolParameter("offset", "integer", "Numero di variabili da saltare per la paginazione (predefinito 0).", false),
            });
    }

    public ToolDefinition Definition { get; }

    // Un progetto puo' contare piu' CPU: il JSON deve nominare quella da leggere.
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments) =>
        Bersaglio.Di(ambiente, project.ProjectId, arguments);

    // Solo-lettura: non c'e' nulla da condividere, e il fingerprint per tool identico
    // escluderebbe il token di un'altra lettura senza alcun motivo di sicurezza.
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        TiaSession sessione;
        IReadOnlyList<TabellaVariabili> tabelle;
        try
        {
            sessione = ambiente.Require(ctx.Project.ProjectId);
            tabelle = ambiente.Variabili(ctx.Project.ProjectId, Args.Str(a, "id_dispositivo", ""), Args.Str(a, "tabella", ""));
        }
        catch (InvalidOperationException ex)
        {
            return Task.FromResult(ToolResult.Failure(ex.Message));
        }

        string filtro = Args.Str(a, "filtro", "").Trim();
        // The limit defaults to 1000 and is not clamped; zero or a negative value means no cap
        // through daReturn below.
        int limite = Args.Int(a, "limite", 1000);
        int offset = Math.Max(0, Args.Int(a, "offset", 0));

        int totale = 0;
        // daSaltare and daReturn are shared counters that carry over from one table to the next.
        int daSaltare = offset;
        int daReturn = limite > 0 ? limite : int.MaxValue;
        bool troncato = false;

        var visibili = new List<object>(tabelle.Count);
        foreach (var t in tabelle)
        {
            IEnumerable<VariabilePlc> visibile = t.Variabili;
            if (filtro.Length > 0)
                visibile = visibile.Where(v =>
                    v.Nome.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                    || v.Indirizzo.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                    || v.Commento.Contains(filtro, StringComparison.OrdinalIgnoreCase));
            var filtrate = visibile.ToList();
            // Counted before offset and limit are applied, so quanteVariabili is the full match
            // count.
            totale += filtrate.Count;

            // With a filter, tables with no match are dropped; without one, every table is kept,
            // even an empty one.
            if (filtro.Length > 0 && filtrate.Count == 0) continue;

            var di_tabella = new List<object>();
            foreach (var v in filtrate)
            {
                // Example: with tables of 3 and 5 tags, offset 2 and limit 4, the first table
                // yields 1 tag and the second 3, and the second table's fourth tag sets troncato.
                if (daSaltare > 0) { daSaltare--; continue; }
                // troncato is set only when another tag is waiting after the limit is spent, so a
                // limit exactly equal to the remaining tags leaves it false. The break ends only
                // this table, and each later non-empty table sets troncato again on its first tag.
                if (daReturn <= 0) { troncato = true; break; }
                daReturn--;
                di_tabella.Add(new { v.Nome, v.Tipo, v.Indirizzo, v.Commento });
            }
            // Without a filter, a table stays in the output even when offset or limit emptied its
            // list, and quanteNellaTabella still gives its full match count.
            if (di_tabella.Count > 0 || filtro.Length == 0)
                visibili.Add(new { Tabella = t.Tabella, Cartella = t.Cartella, quanteNellaTabella = filtrate.Count, variabili = di_tabella.ToArray() });
        }

        // The note quotes the requested limit against the match total, as 4 of 8 in the example
        // above.
        return Task.FromResult(ToolResult.Success(new
        {
            simulato = ambiente.Simulato,
            progetto = sessione.ProjectName,
            quanteTabelle = tabelle.Count,
            quanteVariabili = totale,
            troncato = troncato,
            nota = troncato
                ? $"Risultato limitato a {limite} variabili su {totale}: usa 'filtro', 'tabella' o 'offset' per leggere il resto."
                : null,
            tabelle = visibili.ToArray(),
        }, Onesta.Provenienza(ambiente, $"PID {sessione.Pid} — {sessione.ProjectPath}"), null));
    }
}
