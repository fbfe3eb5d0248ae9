/*
 * Two agent tools over ProgettoScadaStore handle PLC program blocks attached to devices: one
 * registers a block's source file, the other lists registered blocks. Registration checks, in
 * order, that the device belongs to the project, that the block type parses, that the path
 * resolves inside the workspace "lavoro" area, and that the file exists. It then stores a record
 * carrying the file's SHA-256, the project revision and the clock's current time. Afterwards it
 * reports how many records the store holds for that device and block name. Listing can narrow to
 * one device, and an empty argument means no filter.
 */
using System.Text.Json;

using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

// ###############################################################
// ### I PROGRAMMI PLC SOTTO LE STAZIONI
// ###
// ### Quali blocchi, con quale file, che hash e in che stadio.
// ### La provenienza non basta da sola: un programma cambiato
// ### senza accorgersene e un dato che non torna.
// ###############################################################

/// <summary>Registra un blocco del programma PLC: quale dispositivo, che tipo, che linguaggio, ritenzione e tipo di accesso, col file e il suo hash.</summary>
public sealed class RegistraSorgentePlcTool : IToolHandler
{
  readonly ProgettoScadaStore modello;
  /// <summary>
  /// The clock supplies the registration timestamp, so tests can inject a fixed time.
  /// </summary>
  readonly IClockSource clock;

  public ToolDefinition Definition { get; } = new(
    "scada_registra_sorgente_plc",
    "Registra nel progetto un blocco del programma PLC: quale dispositivo, che tipo, che linguaggio, ritenzione e tipo di accesso, con il file nell'area di lavoro e il suo hash. Una revisione nuova dello stesso blocco sostituisce la precedente, che resta consultabile.",
    EffectClass.LocalWrite,
    new[]
    {
      new ToolParameter("dispositivo", "string", "Identificativo del dispositivo.", true),
      new ToolParameter("blocco", "string", "Nome del blocco.", true),
      new ToolParameter("tipo", "string", "FB | FC | OB | DB | UDT.", true),
      new ToolParameter("percorso", "string", "Percorso del file dentro 'lavoro'.", true),
      new ToolParameter("linguaggio", "string", "SCL, LAD, FBD… Default SCL.", false),
      new ToolParameter("numero", "integer", "Numero del blocco, se assegnato.", false),
      new ToolParameter("ritenzione", "string", "Nessuna | Parziale | Totale. Default Nessuna.", false),
      new ToolParameter("accesso", "string", "Standard | Ottimizzato. Default Ottimizzato.", false),
      new ToolParameter("stadio", "string", "Stato del lavoro: specificato, implementato, compilato…", false)
    });

  public RegistraSorgentePlcTool(ProgettoScadaStore modello, IClockSource clock) { this.modello = modello; this.clock = clock; }
  public string TargetFingerprint(Project project, JsonElement arguments) => "";

  public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
  {
    var deviceId = Args.Str(a, "dispositivo")!;
    // Only devices of the current project count; an id from another project fails just like an
    // unknown one.
    if (modello.Dispositivi(ctx.Project.ProjectId).All(d => d.DeviceId != deviceId))
      return Task.FromResult(ToolResult.Failure($"Il dispositivo '{deviceId}' non esiste in questo progetto."));

    // The type is parsed case-insensitively, so "fb" is accepted, and a missing or unrecognised
    // type fails here.
    if (!Enum.TryParse<TipoBlocco>(Args.Str(a, "tipo"), true, out var tipo))
      return Task.FromResult(ToolResult.Failure("Il tipo è FB, FC, OB, DB o UDT."));

    var percorso = Args.Str(a, "percorso")!;
    string assoluto;
    // ResolveInside throws for a path it rejects, and the tool wraps every exception message into
    // a "Percorso non valido" failure.
    try { assoluto = ctx.Project.Workspace.ResolveInside("lavoro", percorso); }
    catch (Exception ex) { return Task.FromResult(ToolResult.Failure("Percorso non valido: " + ex.Message)); }
    // The file must already be on disk, because its hash is computed during this call.
    if (!File.Exists(assoluto)) return Task.FromResult(ToolResult.Failure($"Il file non c'è: lavoro/{percorso}. Scrivilo prima di registrarlo."));

    // Unlike the block type, an unrecognised access value falls back to Ottimizzato without
    // failing, and that fallback also triggers the warning below.
    var accesso = Enum.TryParse<AccessoBlocco>(Args.Str(a, "accesso", "Ottimizzato"), true, out var acc)
      ? acc : AccessoBlocco.Ottimizzato;

    // A block number of 0 or less, or a missing one, is stored as null, so 0 gives null and 12
    // gives 12. Retention falls back to Nessuna, the stored path gets the "lavoro/" prefix, and
    // the stage defaults to "Implemented".
    var sorgente = new SorgentePlc(
      Guid.NewGuid().ToString("n"), ctx.Project.ProjectId, deviceId,
      Args.Str(a, "blocco")!, tipo, Args.Str(a, "linguaggio", "SCL")!,
      Args.Int(a, "numero", 0) is > 0 and var n ? n : null,
      Enum.TryParse<Ritenzione>(Args.Str(a, "ritenzione", "Nessuna"), true, out var rit) ? rit : Ritenzione.Nessuna,
      accesso, "lavoro/" + percorso, Fingerprint.Sha256File(assoluto),
      Args.Str(a, "stadio", "Implemented")!, ctx.Project.Revision, clock.Now);

    // This call is not wrapped in a try, so any exception from the store propagates to the caller.
    modello.RegistraSorgente(sorgente);

    // The count is taken after registering, so it includes the new record whenever Sorgenti
    // returns it.
    var verso = modello.Sorgenti(ctx.Project.ProjectId, deviceId).Count(x => x.Blocco == sorgente.Blocco);
    // The warning is set only for Ottimizzato access; for every other access value the field is
    // null.
    return Task.FromResult(ToolResult.Success(new
    {
      sorgente.SourceId, sorgente.Blocco, Tipo = sorgente.Tipo.ToString(), sorgente.Linguaggio,
      Ritenzione = sorgente.Ritenzione.ToString(), Accesso = sorgente.Accesso.ToString(), sorgente.Sha256, VersioniRegistrate = verso,
      Avviso = accesso == AccessoBlocco.Ottimizzato
        ? "Accesso ottimizzato: su questo blocco l'indirizzo assoluto non esiste e il driver S7 di Zalvoro non lo legge. Per leggerlo da SCADA serve accesso standard."
        : null
    }));
  }
}

/// <summary>Elenca i blocchi registrati, con revisione, hash e stadio.</summary>
public sealed class ElencaSorgentiPlcTool : IToolHandler
{
  readonly ProgettoScadaStore modello;

  public ToolDefinition Definition { get; } = new(
    "scada_elenca_sorgenti_plc",
    "Elenca i blocchi del programma PLC registrati nel progetto, con revisione, hash e stadio del lavoro.",
    EffectClass.ReadOnlyAnalysis,
    new[] { new ToolParameter("dispositivo", "string", "Restringe a un dispositivo.", false) });

  public ElencaSorgentiPlcTool(ProgettoScadaStore modello) => this.modello = modello;
  public string TargetFingerprint(Project project, JsonElement arguments) => "";

  public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
  {
    // An empty string is the default, and it is mapped to a null filter so that Sorgenti returns
    // the blocks of every device in the project.
    var deviceId = Args.Str(a, "dispositivo", "")!;
    var lista = modello.Sorgenti(ctx.Project.ProjectId, deviceId.Length == 0 ? null : deviceId);
    return Task.FromResult(ToolResult.Success(new
    {
      Numero = lista.Count,
      Elenco = lista.Select(x => new
      {
        x.SourceId, x.Blocco, Tipo = x.Tipo.ToString(), x.Linguaggio, x.Numero,
        Ritenzione = x.Ritenzione.ToString(), Accesso = x.Accesso.ToString(), x.PercorsoRelativo, x.Sha256, x.Stadio, x.DeviceId
      }).ToArray()
    }));
  }
}
