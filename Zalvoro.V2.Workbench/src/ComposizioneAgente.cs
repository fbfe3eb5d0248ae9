/*
 * Builds the working agent from two executables found on disk: the engine, whose state comes from
 * a discovery call, and the bridge to the industrial tools, found by TrovaPonte. Motore and Ponte
 * are properties computed again on every read, so Motivo and Disponibile reflect what is on disk
 * at that moment. The agent is created only once both are present, at most once per instance,
 * under _serratura, and it receives PreferenzeAi and the optional portal and local-model
 * delegates. DisposeAsync detaches the agent under the same lock and releases it.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

public sealed class ComposizioneAgente : IAsyncDisposable {
	private readonly Workbench _w;
	private readonly Func<string> _indirizzo;
	private AgenteDiLavoro? _agente;
	/// <summary>
	/// These optional delegates stay null when not supplied; they are only forwarded to
	/// BackendAiScelto when the agent is built.
	/// </summary>
	private readonly Func<string>? _gettonePortale;
	private readonly Func<string>? _identitaPortale;
	private readonly Func<ConfigurazioneAi, CancellationToken, Task>? _verificaLocale;
	private readonly Func<ConfigurazioneAi, CollegamentoAiLocale>? _providerLocale;
	public PreferenzeAi PreferenzeAi { get; }
	public ComposizioneAgente(Workbench w, Func<string> indirizzoServizio, Func<string>? gettonePortale = null,
		Func<string>? identitaPortale = null, Func<ConfigurazioneAi, CancellationToken, Task>? verificaLocale = null,
		Func<ConfigurazioneAi, CollegamentoAiLocale>? providerLocale = null) {
		_w = w; _indirizzo = indirizzoServizio; _gettonePortale = gettonePortale; _identitaPortale = identitaPortale;
		_verificaLocale = verificaLocale; _providerLocale = providerLocale;
		// AI preferences live under DataRoot/ai, so conversation profiles and the global default
		// share the workbench data folder.
		PreferenzeAi = new PreferenzeAi(w.Options.DataRoot);
	}
	public Zalvoro.V2.Codex.EsitoScoperta Motore => Zalvoro.V2.Codex.ScopertaCodex.Stato(CasaDiZalvoro);

	/// <summary>Il motore dell'agente tiene la cronologia in casa di Zalvoro, non nella cartella
	/// di chi lo usa: ogni agente di questa installazione la condivide.</summary>
	private string CasaDiZalvoro => new Zalvoro.V2.Codex.CasaCodex(_w.Options.DataRoot).Percorso;

	/// <summary>
	/// Searched again on every read, starting from the running program's folder; an empty string
	/// means no bridge was found.
	/// </summary>
	public string Ponte => TrovaPonte(AppContext.BaseDirectory);

	/// <summary>Dove sta il ponte verso gli strumenti industriali, partendo dalla cartella del
	/// programma. Da solo restituisce vuoto se non lo trova: se fosse lui a decidere l'errore,
	/// un'installazione senza ponte e una compilata a mano darebbero lo stesso messaggio.</summary>
	public static string TrovaPonte(string cartellaEseguibile) {
		var nome = OperatingSystem.IsWindows() ? "Zalvoro.Mcp.exe" : "Zalvoro.Mcp";
		// The length check below is needed because DirectoryInfo rejects an empty path, which
		// trimming a path made only of separators would produce.
		var cartella = cartellaEseguibile.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		// Si guarda anche accanto al programma, *non solo* nelle cartelle vicine: l'eseguibile del
		// terminale sta in terminale/.
		var cartelle = new List<string> { cartella };
		if (cartella.Length > 0) {
			var dir = new DirectoryInfo(cartella);
			// For example, a program in /opt/v/terminale also searches /opt/v and /opt/v/app, in
			// that order, after its own folder.
			if (dir.Name.Equals("terminale", StringComparison.OrdinalIgnoreCase) && dir.Parent is not null) {
				cartelle.Add(dir.Parent.FullName);
				cartelle.Add(Path.Combine(dir.Parent.FullName, "app"));
			}
		}
		// In each folder the mcp subfolder is tried before the folder itself, and the first
		// existing file wins.
		foreach (var c in cartelle) {
			var p = Path.Combine(c, "mcp", nome);
			if (File.Exists(p)) return p;
			var acc = Path.Combine(c, nome);
			if (File.Exists(acc)) return acc;
		}
		// Only when no installed copy exists does the search fall back to the source tree; that
		// search also returns "" on failure.
		return TrovaPontePerSviluppo(cartellaEseguibile, nome);
	}
	// Da installazione: Zalvoro.Mcp.exe sta accanto all'interfaccia, in mcp/.
	// Da sviluppo: Zalvoro.Mcp.exe sta in src/Zalvoro.V2.Mcp/bin/Release (o Debug)/net10.0/, sotto la radice del sorgente
	// (in questo sorgente il progetto del ponte sta in Zalvoro.Mcp/).
	private static string TrovaPontePerSviluppo(string cartella, string nome) {
		var radice = Radice(cartella);
		if (radice is null) return "";
		// Release is preferred over Debug when both builds exist.
		return new[] { "Release", "Debug" }
			.SelectMany(cfg => new[] { Path.Combine("src", "Zalvoro.V2.Mcp"), "Zalvoro.Mcp" }
				.Select(progetto => Path.Combine(radice, progetto, "bin", cfg, "net10.0", nome)))
			.FirstOrDefault(File.Exists) ?? "";
	}
	private static string? Radice(string da) {
		// Walks up to the filesystem root; the first folder holding Directory.Build.props counts
		// as the source root.
		for (var d = new DirectoryInfo(da); d is not null; d = d.Parent)
			if (File.Exists(Path.Combine(d.FullName, "Directory.Build.props"))) return d.FullName;
		return null;
	}
	public string Motivo {
		get {
			// Engine problems are reported before a missing bridge; an empty string means both are
			// ready.
			if (!Motore.Pronto) return Motore.Motivo;
			if (Ponte.Length == 0)
				return "Il ponte verso gli strumenti industriali non è presente nell'installazione di Zalvoro. " +
					   "Senza, il motore non avrebbe nessuno strumento da chiamare. Reinstalla Zalvoro.";
			return "";
		}
	}
	public bool Disponibile => Motivo.Length == 0;

	public AgenteDiLavoro? Agente {
		get {
			if (!Disponibile) return null;
			// Built once and then kept, so later changes to the engine or the environment variable
			// do not rebuild it. The bridge path is passed as a lambda, so it is looked up again
			// when used. An unset model variable becomes "".
			lock (_serratura) return _agente ??= new AgenteDiLavoro(
						_w, new Zalvoro.V2.Local.BackendAiScelto(
						  new Zalvoro.V2.Codex.OpzioniCodex(
							Motore.Eseguibile, CasaDiZalvoro, CasaDiZalvoro,
							Environment.GetEnvironmentVariable("ZALVORO_MODELLO_AGENTE") ?? "",
							AvvioDiretto: true, Prima: Zalvoro.V2.Codex.ScopertaCodex.ArgomentiPrima(),
							Versione: Motore.Versione),
						  PreferenzeAi, _w.Options.Portale, _gettonePortale,
						  identita: _identitaPortale,
						  verificaLocale: _verificaLocale,
						  providerLocale: _providerLocale),
						() => Ponte, _indirizzo);
		}
	}
	/// <summary>
	/// Reading Agente here creates the agent when it is available; with no agent, or another
	/// backend type, the log is empty.
	/// </summary>
	public IReadOnlyList<string> Registro =>
		Agente?.Backend is Zalvoro.V2.Codex.BackendCodex c ? c.Registro
		: Agente?.Backend is BackendAiScelto b ? b.Registro : Array.Empty<string>();

	public async Task<StatoBackend> StatoAsync(CancellationToken ct, string? conversazioneId = null) {
		var a=Agente;
		// With no agent, the status reports the bridge or engine as missing, with the same reason
		// as Motivo.
		if (a is null) return new StatoBackend(ModoBackend.Codex, StatoCollegamento.Indisponibile, ContoAgente.Nessuno, null, Motivo, Motore.Versione);
		// A conversation id is forwarded only when it has a stored session or a fixed AI profile;
		// an unknown id becomes null, so the backend reports the default profile instead.
		return a.Backend is BackendAiScelto scelto
			? await scelto.StatoAsync(conversazioneId is null || _w.Store.SessioniAgente.Sessione(conversazioneId) is not null
				 || PreferenzeAi.DellaConversazione(conversazioneId) is not null ? conversazioneId : null, ct)
			: await a.Backend.StatoAsync(ct);
	}

	public string Qualifica {
		get {
			// Stays empty while the engine is not ready, since no version is known yet.
			if (!Motore.Pronto) return "";
			return Zalvoro.V2.Codex.ScopertaCodex.Qualificata(Motore.Versione)
				? $"Motore dell'agente {Motore.Versione}, la versione su cui è qualificato questo collegamento."
				: $"Motore dell'agente {Motore.Versione}: diversa dalla 0.155.1 su cui " +
				  "è stato provato questo collegamento. Può funzionare, ma non è provata.";
		}
	}
	private readonly object _serratura = new();
	public async ValueTask DisposeAsync() {
		AgenteDiLavoro? a;
		// The swap happens under the lock and the await happens outside it, because an await
		// cannot run inside a lock. A later read of Agente would create a new agent.
		lock (_serratura) { a = _agente; _agente = null; }
		if (a is not null) await a.DisposeAsync();
	}
}
