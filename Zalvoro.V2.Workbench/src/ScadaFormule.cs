/*
 * Two tool handlers edit the recipes kept in a project's SCADA store: one adds, replaces or
 * removes a single record of a recipe, and the other removes a whole recipe. Both take the project
 * from the execution context, run their body through ArgomentiBase.Esegui and report bad input as
 * ArgumentException. The record tool reads the recipe from BaseScadaStore, resolves each tag name
 * through ProgettoScadaStore and writes the whole recipe back with the current project revision.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

public sealed class ImpostaRecordRicettaTool : IToolHandler
{
  public ToolDefinition Definition { get; } = new ToolDefinition(
    "scada_imposta_record_ricetta",
    "Imposta un record di una ricetta (un prodotto, un formato): un valore per ogni voce, dentro i limiti. "
    + "Sono i valori di progetto; quelli cambiati in campo restano sulla postazione e un pacchetto nuovo non li cancella.",
    EffectClass.LocalWrite, [
    new ToolParameter("ricetta", "string", "Nome della ricetta.", Required: true),
    new ToolParameter("nome", "string", "Nome del record (lettere, cifre, trattino basso).", Required: true),
    new ToolParameter("valori", "string", "JSON: {\"Setpoint_Temperatura\": 65, \"Tempo_Ciclo\": 120}. Un valore per ogni voce."),
    new ToolParameter("titolo", "string", "Chiave del testo da mostrare."),
    new ToolParameter("togli", "boolean", "Toglie il record. Default falso.", false)]);

  private readonly BaseScadaStore _basi;
  private readonly ProgettoScadaStore _modello;
  public ImpostaRecordRicettaTool(BaseScadaStore basi, ProgettoScadaStore modello) { _basi = basi; _modello = modello; }
  public string TargetFingerprint(Project project, JsonElement arguments) => "";

  public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct) => ArgomentiBase.Esegui(() =>
  {
    string progetto = ctx.Project.ProjectId;
    RicettaScada ricetta = _basi.Ricetta(progetto, Args.Str(a, "ricetta"))
      ?? throw new ArgumentException($"Nessuna ricetta «{Args.Str(a, "ricetta")}».");
    string nome = Args.Str(a, "nome");

    // Every record except the named one, matched case-insensitively. Comparing its count with the
    // original shows whether the name existed, and the same list is the base for both removal and
    // reinsertion.
    List<RecordRicetta> altri = ricetta.Record.Where(x => !string.Equals(x.Nome, nome, StringComparison.OrdinalIgnoreCase)).ToList();
    if (Args.Bool(a, "togli", false))
    {
      // Equal counts mean no record matched, so removal fails instead of writing back an unchanged
      // recipe.
      if (altri.Count == ricetta.Record.Count) throw new ArgumentException($"Nessun record «{nome}» nella ricetta «{ricetta.Nome}».");
      _basi.ImpostaRicetta(progetto, ricetta with { Record = altri }, ctx.Project.Revision);
      return new { ricetta = ricetta.Nome, tolto = nome };
    }

    JsonElement? valJson = ArgomentiBase.Json(a, "valori") ?? throw new ArgumentException("Servono i valori del record.");
    if (valJson.Value.ValueKind != JsonValueKind.Object) throw new ArgumentException("'valori' dev'essere un oggetto {\"tag\": valore}.");
    List<ValoreRicetta> lista = new();
    foreach (JsonProperty p in valJson.Value.EnumerateObject())
    {
      Tag tag = ArgomentiBase.Tag(_modello, progetto, p.Name);
      // JSON numbers are read directly, while strings are parsed with the invariant culture, so
      // "65.5" is accepted and "65,5" raises the error.
      double v = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetDouble()
        : double.TryParse(p.Value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : throw new ArgumentException($"Il valore di «{p.Name}» non è un numero.");
      lista.Add(new ValoreRicetta(tag.TagId, v));
    }

    RecordRicetta vecchio = ricetta.Record.FirstOrDefault(x => string.Equals(x.Nome, nome, StringComparison.OrdinalIgnoreCase));
    // An existing record keeps its stored name spelling and, when no titolo is given, its old
    // title; the new values list replaces the old one entirely.
    RecordRicetta record = new(vecchio?.Nome ?? nome, Args.StrOrNull(a, "titolo") ?? vecchio?.Titolo, lista);
    // Si tiene l'ordine che aveva.
    int posto = vecchio == null ? ricetta.Record.Count : ricetta.Record.ToList().IndexOf(vecchio);
    List<RecordRicetta> res = altri.ToList();
    res.Insert(Math.Min(posto, res.Count), record);

    RicettaScada scritta = _basi.ImpostaRicetta(progetto, ricetta with { Record = res }, ctx.Project.Revision);
    return new
    {
      ricetta = scritta.Nome,
      record = record.Nome,
      valori = scritta.Record.First(x => x.Nome == record.Nome).Valori.Select(v => new { tag = _modello.TagPerId(v.Tag)?.Nome, valore = v.Valore }).ToArray(),
      attenzione = "Valori di progetto. Nessun valore è stato scritto in nessun PLC.",
    };
  });
}

public sealed class TogliRicettaTool : IToolHandler
{
  public ToolDefinition Definition { get; } = new ToolDefinition(
    "scada_togli_ricetta",
    "Toglie una ricetta dal progetto. Sulle postazioni i suoi valori salvati restano sul disco, e non si mostrano più.",
    EffectClass.LocalWrite,
    [new ToolParameter("nome", "string", "Nome della ricetta.", Required: true)]);

  private readonly BaseScadaStore _basi;
  public TogliRicettaTool(BaseScadaStore basi) { _basi = basi; }
  public string TargetFingerprint(Project project, JsonElement arguments) => "";

  /// <summary>
  /// A false result from TogliRicetta means no recipe has that name, and it is reported as an
  /// argument error.
  /// </summary>
  public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct) => ArgomentiBase.Esegui(() =>
    _basi.TogliRicetta(ctx.Project.ProjectId, Args.Str(a, "nome")) ? (object)new { tolto = Args.Str(a, "nome") }
    : throw new ArgumentException($"Nessuna ricetta «{Args.Str(a, "nome")}»."));
}
