using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;

namespace Zalvoro.V2.Local;

/// <summary>Mostra il tema dello SCADA del progetto corrente: colori e logo, difetti nei colori, <b>menu</b> e <b>pagina
/// principale</b> scelti, ricette già caricate, storico. È il modo di vedere com’è e dire se manca qualcosa prima di
/// costruire il pacchetto: il difetto compare qui e blocca la build.
/// </summary>
public sealed class MostraBaseScadaTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new("scada_mostra_base",
        "Mostra la base dello SCADA del progetto: tema (colori e logo), menu e pagina principale, ricette, storico, e i difetti che impedirebbero di costruire il pacchetto.",
        EffectClass.ReadOnlyAnalysis, []);

    private readonly BaseScadaStore _basi;
    private readonly ProgettoScadaStore _modello;

    public MostraBaseScadaTool(BaseScadaStore basi, ProgettoScadaStore modello)
    { _basi = basi; _modello = modello; }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    => ArgomentiBase.Esegui(() =>
    {
        var pid = ctx.Project.ProjectId;
        var tema = _basi.Tema(pid);
        var colori = tema is null ? null
            : Tema.NomiColori.ToDictionary(n => n, n => Tema.Colore(Tema.Risolti(tema), n));

        var nav = _basi.Navigazione(pid);
        var ricette = _basi.Ricette(pid).Select(r => new
        {
            r.Nome, r.Titolo, r.RuoloScrittura, r.RuoloModifica,
            voci = r.Voci.Select(v => new { Tag = Nome(v.Tag), v.Minimo, v.Massimo, v.Unita, v.Etichetta }).ToArray(),
            record = r.Record.Select(x => new
            {
                x.Nome,
                valori = x.Valori.ToDictionary(v => Nome(v.Tag) ?? v.Tag, v => v.Valore),
            }).ToArray(),
        }).ToArray();

        var storico = _basi.Storico(pid);
        string? Nome(string id) => _modello.TagPerId(id)?.Nome;

        return new
        {
            tema = tema is null ? null : new { baseColore = tema.Base, colori, logo = tema.Logo is null ? null : $"{tema.Logo.Tipo} {tema.Logo.Larghezza}×{tema.Logo.Altezza}" },
            navigazione = nav,
            ricette,                                  // con nomi di tag leggibili
            storico = storico is null ? null : new
            {
                storico.ConservaGiorni, storico.LimiteMb, storico.AllarmiConservaGiorni,
                serie = storico.Serie.Select(x => new { tag = Nome(x.Tag), x.OgniS, x.Banda }).ToArray(),
            },
            difetti = _basi.Ricontrolla(pid),
        };
    });
}
