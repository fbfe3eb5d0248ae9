/*
 * Implements a read-only tool that draws a synoptic page with simulated samples and reports what
 * would be seen. ExecuteAsync finds the page within the current project and checks the language.
 * It then calls the static Costruisci, which gathers texts, page objects, links and the tag lookup
 * from the two stores and passes them to Anteprima.Costruisci with a sample source. The resulting
 * document is flattened into an anonymous object with one entry per port value. Its Provenance is
 * marked Uncertain and carries DateTimeOffset.MinValue as its time.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// Anteprima dal garzone: disegna una pagina con valori simulati e dice che cosa si vedrebbe.
/// Non legge nessun PLC, visto che i valori sono finti e dichiarati tali in ogni punto.
/// </summary>
public sealed class AnteprimaPaginaTool : IToolHandler
{
    private readonly SinotticoStore _sinottico;
    private readonly ProgettoScadaStore _modello;

    public AnteprimaPaginaTool(SinotticoStore sinottico, ProgettoScadaStore modello)
    {
        _sinottico = sinottico;
        _modello = modello;
        Definition = new ToolDefinition(
            "scada_anteprima_pagina",
            "Disegna una pagina del sinottico con valori simulati e restituisce che cosa si vedrebbe: posizione degli oggetti, etichette nella lingua chiesta, colore di ogni porta e perché. I valori sono finti e ogni singolo valore lo dichiara.",
            EffectClass.ReadOnlyAnalysis,
            [
                new ToolParameter("pagina", "string", "Nome o identificativo della pagina.", true),
                new ToolParameter("lingua", "string", "it | pl | en. Default it.", false),
            ]);
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// Returns an empty fingerprint whatever the project or arguments.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement args, CancellationToken ct)
    {
        var nomePagina = Args.Str(args, "pagina", null);
        // The page is looked up by project id and the given name, so a page from another project
        // yields null and a failure result.
        var pagina = _sinottico.Pagina(ctx.Project.ProjectId, nomePagina);
        if (pagina is null)
            return Task.FromResult(ToolResult.Failure($"Nessuna pagina '{nomePagina}' in questo progetto."));

        // The language is lowercased before the check, so "PL" is accepted as "pl". The error
        // message echoes the lowercased text.
        var lingua = Args.Str(args, "lingua", "it").ToLowerInvariant();
        if (!Lingue.Ammessa(lingua))
            return Task.FromResult(ToolResult.Failure(
                $"Lingua '{lingua}' non gestita. Ci sono: {string.Join(", ", Lingue.Tutte)}."));

        // This tool always uses a CampioniSimulati source. Costruisci itself takes any
        // IFonteCampioni.
        var documento = Costruisci(_sinottico, _modello, ctx.Project.ProjectId, pagina, lingua, new CampioniSimulati(null));

        return Task.FromResult(ToolResult.Success(
            new
            {
                pagina = documento.Pagina,
                larghezza = documento.Larghezza,
                altezza = documento.Altezza,
                lingua = documento.Lingua,
                simulato = documento.Simulato,
                oggetti = documento.Oggetti.Select(o => new
                {
                    id = o.ObjectId,
                    simbolo = o.Simbolo,
                    x = o.X,
                    y = o.Y,
                    etichetta = o.Etichetta,
                    etichettaMancante = o.EtichettaMancante,
                    valori = o.Valori.Select(v => new
                    {
                        porta = v.Porta,
                        tag = v.Tag,
                        valore = v.Valore,
                        unita = v.Unita,
                        colore = v.Colore.ToString(),
                        perche = v.Perche,
                        simulato = v.Simulato,
                    }).ToArray(),
                }).ToArray(),
                avvisi = documento.Avvisi,
                nota = "Valori simulati. Il colore viene dal campione e non dal clic: un dato mancante o scaduto è grigio, non spento.",
            },
            new Provenance(
                SourceKind.ToolResult,
                $"anteprima simulata di {documento.Pagina}",
                DateTimeOffset.MinValue,
                null,
                null,
                SampleQuality.Uncertain,
                null,
                "campioni simulati: non rappresentano nessun impianto"),
            null));
    }

    /// <summary>
    /// Public and static so a document can be built from the stores without going through the tool
    /// call.
    /// </summary>
    public static DocumentoAnteprima Costruisci(SinotticoStore sinottico, ProgettoScadaStore modello, string projectId,
        Pagina pagina, string lingua, IFonteCampioni campioni)
    {
        // Each key joins Chiave and Lingua with a NUL separator. For example, key "titolo" in "pl"
        // becomes "titolo\0pl", so a key cannot run into its language. Matching ignores case.
        // ToDictionary throws on two texts with the same key and language.
        var testi = sinottico.Testi(projectId, null)
            .ToDictionary(t => t.Chiave + "\0" + t.Lingua, t => t.Valore, StringComparer.OrdinalIgnoreCase);

        // The text resolver closes over the dictionary built above. A key with no text in the
        // requested language yields null instead of throwing.
        return Anteprima.Costruisci(
            projectId,
            pagina,
            sinottico.Oggetti(pagina.PageId),
            sinottico.Legami,
            modello.TagPerId,
            (chiave, l) => testi.GetValueOrDefault(chiave + "\0" + l),
            lingua,
            campioni);
    }
}
