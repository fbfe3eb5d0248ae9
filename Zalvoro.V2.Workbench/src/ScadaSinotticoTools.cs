/*
 * Four agent tools edit the synoptic pages held in SinotticoStore: creating a page, placing a
 * symbol object on a page, moving an object, and binding a project tag to an object's port. Each
 * tool reads its arguments from the JSON element through Args and passes the work to the store.
 * Any ArgumentException the store throws becomes a failed ToolResult instead of propagating. The
 * object tools accept an object only when its page is among the current project's pages.
 * Successful results echo the symbol catalogue or the port list, so the caller can see what to
 * connect next.
 */
using System.Text.Json;
using Zalvoro.V2.Tools;

using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;

namespace Zalvoro.V2.Local;

// ###############################################################
// ### TOOL DEL SINOTTICO
// ###
// ### Stesse verifiche dell'editor: nome valido, simbolo noto,
// ### tag che esiste, ruolo della porta che coincide. Non
// ### esistono due vetture.
// ###############################################################

/// <summary>Crea una pagina. È la pagina che si apre nell'editor, non ne esiste una copia dell'agente.</summary>
public sealed class CreaPaginaTool : IToolHandler
{
  readonly SinotticoStore sinottico;

  /// <summary>
  /// Only "nome" is required; the defaults written in the parameter descriptions are the same ones
  /// ExecuteAsync passes to Args.Int.
  /// </summary>
  public ToolDefinition Definition { get; } = new(
    "scada_crea_pagina",
    "Crea una pagina del sinottico. È la stessa pagina che si apre nell'editor: non esistono due copie.",
    EffectClass.LocalWrite,
    new[]
    {
      new ToolParameter("nome", "string", "Nome della pagina. Lettere, cifre e trattino basso.", true),
      new ToolParameter("larghezza", "integer", "Larghezza in punti. Default 1280.", false),
      new ToolParameter("altezza", "integer", "Altezza in punti. Default 720.", false),
      new ToolParameter("ordine", "integer", "Posizione nel menu. Default 0.", false)
    });

  public CreaPaginaTool(SinotticoStore sinottico) => this.sinottico = sinottico;
  /// <summary>
  /// Returns an empty string whatever the arguments, so this handler does not tell calls apart by
  /// target.
  /// </summary>
  public string TargetFingerprint(Project project, JsonElement arguments) => "";

  public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
  {
    // The id is a fresh GUID in "n" format (32 hex digits without dashes), and the page is stamped
    // with the project id and current revision. For example, with only "nome" given, the page is
    // 1280 by 720 with menu order 0. The "fixed" value and the final null are passed through
    // unchanged.
    var pagina = new Pagina(Guid.NewGuid().ToString("n"), ctx.Project.ProjectId, Args.Str(a, "nome")!,
      Args.Int(a, "larghezza", 1280), Args.Int(a, "altezza", 720),
      "fixed", Args.Int(a, "ordine", 0),
      ctx.Project.Revision, null);

    // The store reports a rejected page as ArgumentException, and the tool returns its message as
    // a failure; any other exception type propagates to the caller.
    try { sinottico.AggiungiPagina(pagina); }
    catch (ArgumentException ex) { return Task.FromResult(ToolResult.Failure(ex.Message)); }

    // Restituisce alla persona che sa leggere e all'agente che sa usare.
    return Task.FromResult(ToolResult.Success(new
    {
      pagina.PageId,
      pagina.Nome,
      pagina.Larghezza,
      pagina.Altezza,
      Simboli = Simboli.Catalogo.Select(s => new
      {
        s.Genere,
        COsa = s.ACosaServe,
        Porte = s.Porte.Select(p => new { p.Nome, Ruolo = p.Attesa.ToString(), p.Scrivibile, p.Obbligatoria, p.ACosaServe }).ToArray()
      }).ToArray()
    }));
  }
}

/// <summary>Mette un simbolo su una pagina. L'etichetta è una chiave, non una scritta.</summary>
public sealed class AggiungiOggettoTool : IToolHandler
{
  readonly SinotticoStore sinottico;

  public ToolDefinition Definition { get; } = new(
    "scada_aggiungi_oggetto",
    "Mette un simbolo su una pagina. L'etichetta è una CHIAVE dei testi, mai una scritta: un sinottico con le etichette scritte dentro il modello non si traduce, si riscrive.",
    EffectClass.LocalWrite,
    new[]
    {
      new ToolParameter("pagina", "string", "Nome o identificativo della pagina.", true),
      new ToolParameter("simbolo", "string", "motore_onoff | valvola | misura_analogica | sequenza.", true),
      new ToolParameter("etichetta_chiave", "string", "Chiave del testo da mostrare, per esempio 'motore.pompa1'.", true),
      new ToolParameter("x", "integer", "Posizione orizzontale.", false),
      new ToolParameter("y", "integer", "Posizione verticale.", false),
      new ToolParameter("larghezza", "integer", "Default 160.", false),
      new ToolParameter("altezza", "integer", "Default 120.", false)
    });

  public AggiungiOggettoTool(SinotticoStore sinottico) => this.sinottico = sinottico;
  public string TargetFingerprint(Project project, JsonElement arguments) => "";

  public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
  {
    // The page is looked up only within the current project; when nothing matches, the failure
    // message quotes the key exactly as it was given.
    var pagina = sinottico.Pagina(ctx.Project.ProjectId, Args.Str(a, "pagina")!);
    if (pagina is null) return Task.FromResult(ToolResult.Failure("Nessuna pagina '" + Args.Str(a, "pagina") + "' in questo progetto."));

    // The object gets a fresh GUID and an empty JSON properties string "{}". When only the
    // required arguments are given, it sits at (0,0) with a size of 160 by 120. The label key is
    // stored exactly as supplied.
    var oggetto = new OggettoPagina(
      Guid.NewGuid().ToString("n"), pagina.PageId, Args.Str(a, "simbolo")!,
      X: Args.Int(a, "x", 0), Y: Args.Int(a, "y", 0),
      Larghezza: Args.Int(a, "larghezza", 160), Altezza: Args.Int(a, "altezza", 120),
      EtichettaChiave: Args.Str(a, "etichetta_chiave"), "{}");

    // An unknown symbol or any other rejection from AggiungiOggetto arrives as ArgumentException,
    // so nothing is added and a failure is returned.
    try { sinottico.AggiungiOggetto(oggetto); }
    catch (ArgumentException ex) { return Task.FromResult(ToolResult.Failure(ex.Message)); }

    // The null-forgiving dereference below depends on AggiungiOggetto having thrown for every
    // genre that Simboli.Trova cannot find.
    var definizione = Simboli.Trova(oggetto.Genere);   // già validato
    return Task.FromResult(ToolResult.Success(new
    {
      oggetto.ObjectId, PaginaNome = pagina.Nome, oggetto.Genere, oggetto.X, oggetto.Y,
      Porte = definizione!.Porte.Select(p => new { p.Nome, Ruolo = p.Attesa.ToString(), p.Scrivibile, p.Obbligatoria, p.ACosaServe }).ToArray(),
      Avviso = "Le porte obbligatorie vanno collegate, altrimenti la pagina non passa la validazione."
    }));
  }
}

/// <summary>Sposta un oggetto. E' la stessa verita' del trascinamento.</summary>
public sealed class SpostaOggettoTool : IToolHandler
{
  readonly SinotticoStore sinottico;

  public ToolDefinition Definition { get; } = new(
    "scada_sposta_oggetto",
    "Sposta un oggetto sulla pagina. È lo stesso campo che muove un trascinamento nell'editor.",
    EffectClass.LocalWrite,
    new[]
    {
      new ToolParameter("oggetto", "string", "Identificativo dell'oggetto.", true),
      new ToolParameter("x", "integer", "Nuova posizione orizzontale.", true),
      new ToolParameter("y", "integer", "Nuova posizione verticale.", true)
    });

  public SpostaOggettoTool(SinotticoStore sinottico) => this.sinottico = sinottico;
  public string TargetFingerprint(Project project, JsonElement arguments) => "";

  public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
  {
    // An unknown id and an object whose page belongs to another project produce the same failure,
    // so the caller cannot tell one case from the other.
    var oggetto = sinottico.Oggetto(Args.Str(a, "oggetto")!);
    if (oggetto is null || sinottico.Pagine(ctx.Project.ProjectId).All(p => p.PageId != oggetto.PageId))
      return Task.FromResult(ToolResult.Failure("Oggetto non presente in questo progetto."));

    try
    {
      // Args.Int is called here without a default because x and y are required. Sposta returns the
      // updated object, and only its id and new coordinates are echoed.
      var mosso = sinottico.Sposta(oggetto.ObjectId, Args.Int(a, "x"), Args.Int(a, "y"));
      return Task.FromResult(ToolResult.Success(new { mosso.ObjectId, mosso.X, mosso.Y }));
    }
    catch (ArgumentException ex) { return Task.FromResult(ToolResult.Failure(ex.Message)); }
  }
}

/// <summary>Collega un tag a una porta. Stesso controllo di compatibilita' dell'editor e dell'importazione.</summary>
public sealed class CollegaBindingTool : IToolHandler
{
  readonly SinotticoStore sinottico;
  /// <summary>
  /// The model store supplies the project's tags; the synoptic store holds only the objects and
  /// their bindings.
  /// </summary>
  readonly ProgettoScadaStore modello;

  public ToolDefinition Definition { get; } = new(
    "scada_collega_binding",
    "Collega un tag a una porta di un oggetto. Verifica che la porta esista, che il tipo combaci e che una porta che comanda non riceva un tag in sola lettura.",
    EffectClass.LocalWrite,
    new[]
    {
      new ToolParameter("oggetto", "string", "Identificativo dell'oggetto.", true),
      new ToolParameter("porta", "string", "Nome della porta del simbolo.", true),
      new ToolParameter("tag", "string", "Identificativo o nome del tag.", true)
    });

  public CollegaBindingTool(SinotticoStore sinottico, ProgettoScadaStore modello) { this.sinottico = sinottico; this.modello = modello; }
  public string TargetFingerprint(Project project, JsonElement arguments) => "";

  public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
  {
    var chiave = Args.Str(a, "tag")!;
    // The tag is matched first by exact TagId and only then by name. So when a string is both one
    // tag's id and another tag's name, the id wins.
    var tag = modello.Tag(ctx.Project.ProjectId).FirstOrDefault(t => t.TagId == chiave) ?? modello.TagPerNome(ctx.Project.ProjectId, chiave);
    if (tag is null) return Task.FromResult(ToolResult.Failure($"Nessun tag '{chiave}' in questo progetto."));

    var oggetto = sinottico.Oggetto(Args.Str(a, "oggetto")!);
    // The object check comes after the tag lookup, so an unknown tag is reported before an unknown
    // object.
    if (oggetto is null || sinottico.Pagine(ctx.Project.ProjectId).All(p => p.PageId != oggetto.PageId))
      return Task.FromResult(ToolResult.Failure("Oggetto non presente in questo progetto."));

    try
    {
      // The binding stores the resolved TagId, never the raw argument, so a lookup by name still
      // records the id. Checking the port name and type compatibility is left to Collega, which
      // reports problems as ArgumentException.
      var legame = sinottico.Collega(new Legame(Guid.NewGuid().ToString("n"), oggetto.ObjectId, Args.Str(a, "porta")!, tag.TagId, "{}"));
      return Task.FromResult(ToolResult.Success(new
      {
        legame.BindingId, legame.ObjectId, legame.Porta,
        Tag = tag.Nome, TipoTag = tag.Tipo,
        Avviso = "Il colore verrà dal campione, non dal clic: un dato mancante o scaduto resta grigio e non diventa spento."
      }));
    }
    catch (ArgumentException ex) { return Task.FromResult(ToolResult.Failure(ex.Message)); }
  }
}
