/*
 * Four tool handlers share one ProgettoScadaStore to create, list, rename and delete SCADA tags of
 * the current project. Each constructor builds the ToolDefinition that names and describes the
 * tool and its parameters. ExecuteAsync does all its work synchronously and wraps the outcome in a
 * completed Task. Rename and delete first resolve the caller's key to a tag, and every tool turns
 * an ArgumentException thrown by the store into a Failure result carrying the store's message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// Crea un tag. L'identificatore è interno: la stessa variabile può avere più nomi in tempo, e tutto
/// quello che la riferisce — pagine, allarmi, comandi — punta a quello, non al nome. Per questo si può
/// rinominare: gli schermi non si rompono.
/// </summary>
public sealed class CreaTagTool : IToolHandler
{
	private readonly ProgettoScadaStore modello;

	public ToolDefinition Definition { get; }

	public CreaTagTool(ProgettoScadaStore modello)
	{
		this.modello = modello;
		Definition = new ToolDefinition("scada_crea_tag",
			"Crea un tag nel progetto. L'identità del tag è interna e sopravvive alla rinomina: tutto quello che lo riferisce — pagine, " +
			"allarmi, comandi — punta a quella, non al nome.",
			EffectClass.LocalWrite,
			new[]
			{
				new ToolParameter("dispositivo", "string", "Identificativo del dispositivo a cui appartiene.", true),
				new ToolParameter("nome", "string", "Nome del tag. Lettere, cifre e trattino basso.", true),
				new ToolParameter("tipo", "string",
					"Bool | Byte | Word | DWord | Int | DInt | UInt | UDInt | Real | LReal | Time | Char | String; sugli altri protocolli anche "
					+ "SInt | LInt | ULInt, secondo quello che il protocollo ammette.", true),
				new ToolParameter("indirizzo", "string",
					"Indirizzo nel formato del protocollo del dispositivo. S7: M10.0, DB1.DBD0. ModbusTcp: 40001, 30001, 00001, 10001, %MW100, " +
					"40001.3, HR10 (con la base dichiarata). OpcUa: ns=2;s=Linea.Livello (S7-1500: ns=3;s=\"DB_Motore\".\"Marcia\", con le " +
					"virgolette; CODESYS: ns=4;s=|var|<dispositivo>.Application.GVL.bMarcia). EtherNetIp: Program:MainProgram.Livello, " +
					"Ricetta[2].Tempo. Obbligatorio per i tag che vengono dal PLC.", false),
				new ToolParameter("origine", "string", "Plc | Calcolata | Costante | Simulata. Default Plc.", false),
				new ToolParameter("accesso", "string", "Lettura | LetturaScrittura. Default Lettura.", false),
				new ToolParameter("unita", "string", "Unità di misura, per esempio bar.", false),
				new ToolParameter("decimali", "integer", "Decimali da mostrare. Default 0.", false),
				new ToolParameter("scaduto_dopo_ms", "integer", "Default 5000.", false),
				new ToolParameter("commento", "string", "A cosa serve.", false),
			});
	}

	/// <summary>
	/// Returns an empty string whatever the project or arguments; the same holds for the other
	/// three tools.
	/// </summary>
	public string TargetFingerprint(Project project, JsonElement arguments) => "";

	public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
	{
		// The identity is a fresh GUID in "n" format, 32 hex digits with no hyphens, and it is
		// unrelated to the name, so a later rename leaves it untouched.
		string id = Guid.NewGuid().ToString("n");
		// Optional fields fall back to defaults: unit "", 0 decimals and 5000 ms before the value
		// counts as expired. Origin and access are parsed ignoring case, so "plc" is accepted; an
		// unrecognised value such as "rw" quietly becomes Plc or Lettura instead of failing. The
		// tag is stamped with the project's current revision.
		Tag tag = new(
			id,
			ctx.Project.ProjectId,
			Args.Str(a, "dispositivo")!,
			Args.Str(a, "nome")!,
			Args.Str(a, "tipo")!,
			Args.Str(a, "unita", ""),
			Args.Int(a, "decimali", 0),
			Scala: null,
			Enum.TryParse(Args.Str(a, "origine", "Plc"), true, out OrigineTag origine) ? origine : OrigineTag.Plc,
			Enum.TryParse(Args.Str(a, "accesso", "Lettura"), true, out AccessoTag accesso) ? accesso : AccessoTag.Lettura,
			Args.Str(a, "indirizzo", ""),
			null,
			ScadutoDopoMs: Args.Int(a, "scaduto_dopo_ms", 5000),
			Commento: Args.Str(a, "commento", ""),
			ctx.Project.Revision,
			null);

		// Only ArgumentException becomes a Failure result; any other exception from the store
		// propagates to the caller.
		try { modello.AggiungiTag(tag); }
		catch (ArgumentException rifiuto) { return Task.FromResult(ToolResult.Failure(rifiuto.Message)); }

		// Una sovrapposizione non è un rifiuto: il tag c'è, solo due indirizzi lo coprono. Se lo dico adesso
		// sono una riga; scoperto al deploy significa riaprire il progetto e rifare.
		IReadOnlyList<Difetto> strani = Validazione.Sovrapposizioni(modello.Tag(ctx.Project.ProjectId));

		// The warnings are only the Motivo texts of the overlaps. The note is filled in only for
		// LetturaScrittura and is null otherwise.
		return Task.FromResult(ToolResult.Success(new
		{
			tag = tag.TagId,
			nome = tag.Nome,
			tipo = tag.Tipo,
			indirizzo = tag.Indirizzo,
			accesso = tag.Accesso.ToString(),
			origine = tag.Origine.ToString(),
			avvertenze = strani.Select(d => d.Motivo).ToArray(),
			nota = tag.Accesso == AccessoTag.LetturaScrittura
				? "Scrivibile nel contratto del PLC. Non significa scrivibile a runtime: quello lo decidono ruolo, qualità del campione e interblocchi."
				: null,
		}));
	}
}

/// <summary>
/// Elenca i tag, con quanti oggetti li usano — che è spesso l'informazione che manca quando si chiede
/// «che cosa si rompe se cancello questo».
/// </summary>
public sealed class ElencaTagTool : IToolHandler
{
	private readonly ProgettoScadaStore modello;

	public ToolDefinition Definition { get; }

	public ElencaTagTool(ProgettoScadaStore modello)
	{
		this.modello = modello;
		Definition = new ToolDefinition("scada_elenca_tag",
			"Elenca i tag del progetto, con tipo, indirizzo, accesso e quanti oggetti li usano.",
			EffectClass.ReadOnlyAnalysis,
			new[] { new ToolParameter("dispositivo", "string", "Restringe a un dispositivo.", false) });
	}

	public string TargetFingerprint(Project project, JsonElement arguments) => "";

	public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
	{
		// An explicit empty string and an omitted parameter behave the same way: both pass null to
		// the store, meaning no device filter.
		string dispositivo = Args.Str(a, "dispositivo", "");
		IReadOnlyList<Tag> tag = modello.Tag(ctx.Project.ProjectId, dispositivo.Length == 0 ? null : dispositivo);

		// Usage is counted with one Utilizzi call per listed tag. Overlaps are computed only among
		// the returned tags, so when filtering by device, a clash with another device's tag does
		// not appear here.
		return Task.FromResult(ToolResult.Success(new
		{
			conteggio = tag.Count,
			tag = tag.Select(t => new
			{
				tag = t.TagId,
				nome = t.Nome,
				tipo = t.Tipo,
				indirizzo = t.Indirizzo,
				unita = t.Unita,
				dispositivo = t.DeviceId,
				accesso = t.Accesso.ToString(),
				origine = t.Origine.ToString(),
				utilizzi = modello.Utilizzi(t.TagId).Count,
			}).ToArray(),
			sovrapposizioni = Validazione.Sovrapposizioni(tag).Select(d => d.Motivo).ToArray(),
		}));
	}
}

/// <summary>
/// Rinomina un tag. Gli schermi riferiscono all'identificatore, non al nome; lo strumento racconta
/// quanti riferimenti il modello ha aggiornato di conseguenza.
/// </summary>
public sealed class RinominaTagTool : IToolHandler
{
	private readonly ProgettoScadaStore modello;
	/// <summary>
	/// Supplies the time recorded with each rename.
	/// </summary>
	private readonly IClockSource clock;

	public ToolDefinition Definition { get; }

	public RinominaTagTool(ProgettoScadaStore modello, IClockSource clock)
	{
		this.modello = modello;
		this.clock = clock;
		Definition = new ToolDefinition("scada_rinomina_tag",
			"Cambia il nome di un tag. I riferimenti seguono da soli, perché puntano all'identità e non al nome; la rinomina resta registrata " +
			"con quanti riferimenti ha toccato.",
			EffectClass.LocalWrite,
			new[]
			{
				new ToolParameter("tag", "string", "Identificativo o nome attuale del tag.", true),
				new ToolParameter("nome_nuovo", "string", "Il nome nuovo.", true),
			});
	}

	public string TargetFingerprint(Project project, JsonElement arguments) => "";

	public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
	{
		string chiave = Args.Str(a, "tag")!;
		// The key is tried as an identifier first and only then as a name, so a string that is one
		// tag's id and another tag's name resolves to the id match.
		Tag? tag = modello.Tag(ctx.Project.ProjectId).FirstOrDefault(t => t.TagId == chiave)
			?? modello.TagPerNome(ctx.Project.ProjectId, chiave);
		if (tag is null)
			return Task.FromResult(ToolResult.Failure($"Nessun tag '{chiave}' in questo progetto."));

		Rinomina fatto;
		// The store receives the tag id, not the key, together with the task id and the clock
		// time, and returns the record used in the reply. A rejected name such as a duplicate
		// surfaces here as an ArgumentException.
		try { fatto = modello.Rinomina(tag.TagId, Args.Str(a, "nome_nuovo")!, ctx.TaskId, clock.Now); }
		catch (ArgumentException rifiuto) { return Task.FromResult(ToolResult.Failure(rifiuto.Message)); }

		// The count comes from the store's Rinomina record; this tool does not recompute it.
		return Task.FromResult(ToolResult.Success(new
		{
			tag = fatto.TagId,
			prima = fatto.NomePrima,
			poi = fatto.NomeDopo,
			riferimenti_aggiornati = fatto.RiferimentiAggiornati,
			nota = "L'identità del tag non è cambiata: pagine, allarmi e comandi puntano a quella e non hanno avuto bisogno di essere toccati.",
		}));
	}
}

/// <summary>
/// Cancella un tag, se nessuno lo usa. Se lo usano, non lo cancella: dice chi. L'uso è rigido apposta —
/// una dimenticanza qui è un fermo in produzione.
/// </summary>
public sealed class EliminaTagTool : IToolHandler
{
	private readonly ProgettoScadaStore modello;

	public ToolDefinition Definition { get; }

	public EliminaTagTool(ProgettoScadaStore modello)
	{
		this.modello = modello;
		Definition = new ToolDefinition("scada_elimina_tag",
			"Cancella un tag, ma solo se nessuno lo usa. Se qualcuno lo usa, elenca chi invece di cancellare.",
			EffectClass.LocalWrite,
			new[] { new ToolParameter("tag", "string", "Identificativo o nome del tag.", true) });
	}

	public string TargetFingerprint(Project project, JsonElement arguments) => "";

	public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
	{
		string chiave = Args.Str(a, "tag")!;
		// Resolution works as in the rename tool: id first, then name.
		Tag? tag = modello.Tag(ctx.Project.ProjectId).FirstOrDefault(t => t.TagId == chiave)
			?? modello.TagPerNome(ctx.Project.ProjectId, chiave);
		if (tag is null)
			return Task.FromResult(ToolResult.Failure($"Nessun tag '{chiave}' in questo progetto."));

		// The store decides whether deletion is allowed; when it refuses, the result's Utilizzi
		// lists the users. For example, two users produce "…è usato da 2 oggetti…" followed by
		// their kind and description joined with "; ".
		EsitoEliminazione esito = modello.EliminaTag(tag.TagId);
		if (!esito.Eliminato)
			return Task.FromResult(ToolResult.Failure(
				$"'{tag.Nome}' è usato da {esito.Utilizzi.Count} oggetti e non l'ho cancellato: " +
				string.Join("; ", esito.Utilizzi.Select(u => $"{u.Genere} {u.Descrizione}")) +
				". Togli prima quegli usi: cancellare e vedere che cosa si rompe è una cosa che si scopre in campo."));

		// Success echoes the tag's name rather than its identifier, because the identifier no
		// longer refers to anything.
		return Task.FromResult(ToolResult.Success(new { tag = tag.Nome, esito = "Nessuno lo usava." }));
	}
}
