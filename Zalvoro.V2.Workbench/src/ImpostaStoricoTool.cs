/*
 * Edits the project's declared tag history: which tags are logged, at what period and deadband,
 * and how long values and alarm history are kept. ExecuteAsync starts from the stored settings or
 * the defaults. It applies a full replacement list, then one addition, then one removal, and saves
 * the result through BaseScadaStore together with the project revision. Tag names are resolved
 * through ProgettoScadaStore, and the reply reflects what the store returned.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>Lo storico dei tag: cosa si scrive su disco, ogni quanto, e quanto si tiene.</summary>
public sealed class ImpostaStoricoTool : IToolHandler
{
  public ToolDefinition Definition { get; } = new ToolDefinition(
    "scada_imposta_storico",
    "Dichiara quali tag il runtime registra su disco per il trend storico, ogni quanti secondi, con quale banda morta, e "
    + "per quanto tempo si conservano valori e storico degli allarmi. Ogni punto porta l'istante del prelievo e la qualità: "
    + "un campione scaduto resta scritto come scaduto, non come valore.",
    EffectClass.LocalWrite, [
    new ToolParameter("serie", "string", "JSON: [{\"tag\": \"Livello_Serbatoio\", \"ogni_s\": 1, \"banda\": 0.1}, …]. Sostituisce l'elenco."),
    new ToolParameter("aggiungi_tag", "string", "Aggiunge (o cambia) un solo tag, con ogni_s e banda."),
    new ToolParameter("ogni_s", "integer", "Con aggiungi_tag: un punto ogni quanti secondi (1…3600). Default 1."),
    new ToolParameter("banda", "number", "Con aggiungi_tag: banda morta. Default 0 (ogni punto)."),
    new ToolParameter("togli_tag", "string", "Toglie un tag dallo storico."),
    new ToolParameter("conserva_giorni", "integer", "Giorni di valori sul disco (1…3650). Default 30."),
    new ToolParameter("limite_mb", "integer", "Limite dello storico sul disco, in MB (10…100000). Default 200."),
    new ToolParameter("allarmi_conserva_giorni", "integer", "Giorni di storico degli allarmi (7…3650). Default 365.", false)]);

  private readonly BaseScadaStore _basi;
  private readonly ProgettoScadaStore _modello;
  public ImpostaStoricoTool(BaseScadaStore basi, ProgettoScadaStore modello) { _basi = basi; _modello = modello; }
  public string TargetFingerprint(Project project, JsonElement arguments) => "";

  /// <summary>
  /// Invalid input is signalled by throwing ArgumentException inside the lambda handed to
  /// ArgomentiBase.Esegui.
  /// </summary>
  public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct) => ArgomentiBase.Esegui(() =>
  {
    string progetto = ctx.Project.ProjectId;
    // When nothing is stored yet, StoricoScada.Predefinito supplies the starting list and the
    // retention values.
    StoricoScada attuale = _basi.Storico(progetto) ?? StoricoScada.Predefinito;
    // A copy, so the edits below never change attuale.Serie.
    List<SerieStorico> serie = attuale.Serie.ToList();

    JsonElement? json = ArgomentiBase.Json(a, "serie");
    // serie discards the current list entirely. ogni_s, or else ogniS, defaults to 1, and the cast
    // drops any fraction, so 2.7 becomes 2; banda defaults to 0.
    if (json.HasValue)
    {
      if (json.Value.ValueKind != JsonValueKind.Array) throw new ArgumentException("'serie' dev'essere un elenco.");
      serie = new List<SerieStorico>();
      foreach (JsonElement s in json.Value.EnumerateArray())
      {
        Tag tag = ArgomentiBase.Tag(_modello, progetto, ArgomentiBase.Testo(s, "tag") ?? throw new ArgumentException("Una serie senza «tag»."));
        serie.Add(new SerieStorico(tag.TagId, (int)(ArgomentiBase.Numero(s, "ogni_s") ?? ArgomentiBase.Numero(s, "ogniS") ?? 1),
          ArgomentiBase.Numero(s, "banda") ?? 0));
      }
    }

    // Runs after serie, so using both in one call adds the tag to the new list.
    string aggiungi = Args.StrOrNull(a, "aggiungi_tag");
    if (aggiungi != null)
    {
      Tag t = ArgomentiBase.Tag(_modello, progetto, aggiungi);
      // Removing first makes this a replace: an already logged tag keeps a single entry, now moved
      // to the end of the list.
      serie.RemoveAll(x => x.Tag == t.TagId);
      serie.Add(new SerieStorico(t.TagId, Args.Int(a, "ogni_s", 1), Args.Numero(a, "banda", 0) ?? 0));
    }
    // Runs last, so naming the same tag in aggiungi_tag and togli_tag leaves it out.
    string togli = Args.StrOrNull(a, "togli_tag");
    if (togli != null)
    {
      Tag t = ArgomentiBase.Tag(_modello, progetto, togli);
      serie.RemoveAll(x => x.Tag == t.TagId);
    }

    // Omitted retention arguments keep the current values, not the defaults. The reply is built
    // from the stored result, not from the request.
    StoricoScada messo = _basi.ImpostaStorico(progetto, new StoricoScada(1,
      Args.Int(a, "conserva_giorni", attuale.ConservaGiorni), Args.Int(a, "limite_mb", attuale.LimiteMb),
      Args.Int(a, "allarmi_conserva_giorni", attuale.AllarmiConservaGiorni), serie), ctx.Project.Revision);

    return new
    {
      serie = messo.Serie.Select(x => new { tag = _modello.TagPerId(x.Tag)?.Nome, ogni_s = x.OgniS, banda = x.Banda }).ToArray(),
      conservaGiorni = messo.ConservaGiorni,
      limiteMb = messo.LimiteMb,
      allarmiConservaGiorni = messo.AllarmiConservaGiorni,
      attenzione = "Dichiarato nel progetto. Il runtime registra solo sul disco della postazione, nella cartella "
                 + "dell'archivio di quel progetto e di quel mapping; oltre i limiti toglie i giorni più vecchi e lo dice.",
    };
  });
}
