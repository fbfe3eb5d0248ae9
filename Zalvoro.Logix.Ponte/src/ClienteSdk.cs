/*
 * Locates the SDK's C# client, loads it into the default load context and wraps the project type
 * it exposes. Carica first tries a value the user gives or the environment variable, then the
 * install folders (where only clients signed by Rockwell Automation count), and only mentions a
 * client found in the shared public folder. When a folder holds just the .nupkg, DaPacchetto
 * unpacks the best lib folder into a per-user cache keyed by the package hash. Every step appends
 * to a list of notes, which ends up either in the error message or on the returned instance.
 * ApriAsync then opens a project through the loaded type and attaches event handlers.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Zalvoro.V2.Logix.Ponte;

public sealed class ClienteSdk
{
	public const string VariabileCliente = "ZALVORO_LOGIX_CLIENTE";

	private ClienteSdk(Type tipo, string origine, IReadOnlyList<string> note)
	{
		TipoProgetto = tipo;
		Origine = origine;
		Note = note;
	}

	public Type TipoProgetto { get; }
	public string Origine { get; }
	public IReadOnlyList<string> Note { get; }
	/// <summary>
	/// Prefers the file version of the DLL on disk, then the assembly version, and returns an empty
	/// string when neither exists.
	/// </summary>
	public string Versione => System.Diagnostics.FileVersionInfo.GetVersionInfo(Origine).FileVersion
		?? TipoProgetto.Assembly.GetName().Version?.ToString() ?? "";

	/// <summary>
	/// Wraps a type that is already loaded, with no search and no signature check; Origine is taken
	/// from its assembly's location.
	/// </summary>
	public static ClienteSdk Da(Type tipoLogixProject) => new(tipoLogixProject, tipoLogixProject.Assembly.Location, ["client indicato dalle prove"]);

	/// <summary>Le cartelle dove si installa il Logix Designer SDK.</summary>
	public static IReadOnlyList<string> CartelleNote()
	{
		var cartelle = new List<string>();
		// Both Program Files locations are tried, and a blank path is skipped.
		foreach (var programmi in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
		{
			if (!string.IsNullOrWhiteSpace(programmi))
				cartelle.Add(System.IO.Path.Combine(programmi, "Rockwell Software", "Logix Designer SDK"));
		}
		return cartelle;
	}

	/// <summary>Cartella pubblica di Studio 5000, raggiungibile ma non affidabile: ogni utente del PC ci scrive.</summary>
	public static string? CartellaPubblica()
	{
		string? pub = Environment.GetEnvironmentVariable("PUBLIC");
		// Returns null when PUBLIC is unset or blank, so callers must check it before using it.
		return string.IsNullOrWhiteSpace(pub) ? null
			: System.IO.Path.Combine(pub, "Documents", "Studio 5000", "Logix Designer SDK", "dotnet");
	}

	public static ClienteSdk Carica(string? indicato)
	{
		var note = new List<string>();
		// Every path tried has added a note by the time this returns null, so the exception lists
		// exactly where the search looked.
		string dll = Trova(indicato, note, out bool trovatoDaSolo)
		             ?? throw new InvalidOperationException(
			             "Il client C# del Logix Designer SDK non c'e' su questo PC, o non e' uno che il ponte carica da solo. " +
			             "Ho guardato: " + string.Join("; ", note) + ". " +
			             "Serve Studio 5000 Logix Designer Professional (o il toolkit SDK) con il Logix Designer SDK installato, " +
			             "oppure indica la cartella del client nelle impostazioni («/impostazioni rockwell cliente <cartella>»).");
		dll = System.IO.Path.GetFullPath(dll);
		string cartella = System.IO.Path.GetDirectoryName(dll)!;
		// A client the user named is checked and its signer recorded, but it loads even when the
		// signature is missing or belongs to another signer.
		if (!trovatoDaSolo)
		{
			var f = FirmaAuthenticode.Verifica(dll);
			note.Add(f.DiRockwell
				? $"indicato a mano, firmato da {f.Firmatario}"
				: $"indicato a mano e NON firmato da Rockwell Automation ({(f.Valida ? "firmatario: " + f.Firmatario : f.Motivo)}): caricato perche' indicato da chi configura");
		}
		// Called with the client's folder and with whether the search found it on its own, before
		// the assembly is loaded.
		Risolutore.Registra(cartella, trovatoDaSolo);
		Assembly asm;
		try { asm = AssemblyLoadContext.Default.LoadFromAssemblyPath(dll); }
		catch (Exception e) { throw new InvalidOperationException($"Il client dell'SDK non si carica ({dll}): {e.GetBaseException().Message}"); }
		// If the load failed on some dependencies, the notes already describe them and are
		// appended to this message.
		var tipo = TrovaTipo(asm, note) ?? throw new InvalidOperationException($"In {dll} non c'e' una classe LogixProject con OpenLogixProjectAsync. " + string.Join(" ", note));
		note.Add($"caricato {tipo.FullName} da {dll}");
		return new ClienteSdk(tipo, dll, note);
	}

	private static string? Trova(string? indicato, List<string> note, out bool trovatoDaSolo)
	{
		trovatoDaSolo = false;
		// The first non-blank value settles the result: every branch below returns, so the
		// environment variable is read only when indicato is blank.
		foreach (var voce in new[] { indicato, Environment.GetEnvironmentVariable(VariabileCliente) })
		{
			if (string.IsNullOrWhiteSpace(voce)) continue;
			// Surrounding quotes, as left by a pasted Windows path, are stripped before the
			// checks.
			var v = voce.Trim().Trim('"');
			// An existing file that does not end in .dll falls through to the "does not exist"
			// note.
			if (System.IO.File.Exists(v) && v.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) { note.Add($"indicato: {v}"); return v; }
			if (System.IO.Directory.Exists(v))
			{
				// A named folder is searched without requiring a signature, because the user chose
				// it.
				var trovato = CercaIn(v, note, soloFirmati: false);
				if (trovato is not null) return trovato;
				note.Add($"nella cartella indicata {v} nessun client");
				return null;
			}
			note.Add($"indicato ma non esiste: {v}");
			return null;
		}
		foreach (var cartella in CartelleNote())
		{
			if (!System.IO.Directory.Exists(cartella)) { note.Add($"{cartella} non esiste"); continue; }
			var trovato = CercaInstallato(cartella, note);
			// Only here is trovatoDaSolo set, which is what later skips the manual-signature note
			// in Carica.
			if (trovato is not null) { trovatoDaSolo = true; return trovato; }
			note.Add($"{cartella}: nessun client firmato da Rockwell Automation");
		}
		var pubblica = CartellaPubblica();
		if (pubblica is not null && System.IO.Directory.Exists(pubblica))
		{
			// Non lo si carica: la cartella pubblica la scrive chiunque sul PC. Se dentro c'e' un client vero, lo si CITA,
			// perche' e' esattamente la cosa che chi guarda deve poter verificare.
			bool puo = Elenca(pubblica, "*.dll").Any(f => NomiDll.Contains(System.IO.Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
			           || Elenca(pubblica, "*.nupkg").Any(f => System.IO.Path.GetFileName(f).StartsWith("RockwellAutomation.LogixDesigner", StringComparison.OrdinalIgnoreCase));
			if (puo) note.Add($"c'e' un client nella cartella pubblica {pubblica}, dove ogni utente del PC puo' scrivere: il ponte non lo carica da solo."
			                  + " Se e' quello installato con l'SDK, indicalo esplicitamente con «/impostazioni rockwell cliente <cartella o DLL>»");
		}
		// The public folder never supplies a path; at most it adds a hint to the notes.
		return null;
	}

	/// <summary>Cerca nella cartella un client firmato da Rockwell Automation.</summary>
	public static string? CercaInstallato(string cartella, List<string> note) => CercaIn(cartella, note, soloFirmati: true);

	private static string? CercaIn(string cartella, List<string> note, bool soloFirmati)
	{
		// Candidates are ranked by how many DLLs share their folder and then by newest write time,
		// so a copy in a folder with 40 DLLs beats a lone copy in a folder with 3.
		var dll = Elenca(cartella, "*.dll")
			.Where(f => NomiDll.Contains(System.IO.Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
			.OrderByDescending(f => System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(f)!, "*.dll").Length)
			.ThenByDescending(System.IO.File.GetLastWriteTimeUtc)
			.ToList();
		// La firma conta solo per un client che la ricerca pesca da solo: uno messo a mano lo indica l'utente.
		if (soloFirmati) dll = dll.Where(f => Firmata(f, note)).ToList();
		if (dll.Count > 0)
		{
			// The other copies are not tried: only the first one in the ranking is returned.
			if (dll.Count > 1) note.Add($"{dll.Count} copie del client in {cartella}: uso {dll[0]}");
			return dll[0];
		}
		// Se c'e' solo il .nupkg, il client si ottiene estraendone la cartella lib.
		var pacchetto = Elenca(cartella, "*.nupkg")
			.Where(f => System.IO.Path.GetFileName(f).StartsWith("RockwellAutomation.LogixDesigner", StringComparison.OrdinalIgnoreCase))
			.OrderByDescending(System.IO.File.GetLastWriteTimeUtc).FirstOrDefault();
		if (pacchetto is null) return null;
		note.Add($"trovato solo il pacchetto {pacchetto}: lo apro nella cartella di Zalvoro");
		var estratto = DaPacchetto(pacchetto, note);
		// An extracted client still has to pass the signature check when soloFirmati is set.
		return estratto is not null && (!soloFirmati || Firmata(estratto, note)) ? estratto : null;
	}

	private static bool Firmata(string dll, List<string> note)
	{
		var f = FirmaAuthenticode.Verifica(dll);
		// Returns true only when the signer is Rockwell Automation; otherwise the note gives
		// either the other signer or the reason the check failed.
		if (f.DiRockwell) return true;
		note.Add($"{dll} non caricato: " + (f.Valida ? $"firmato da {f.Firmatario}, non da Rockwell Automation" : f.Motivo));
		return false;
	}

	/// <summary>Estrae nella cartella di Zalvoro il cliente che il pacchetto porta per questo .NET, e lo restituisce.</summary>
	public static string? DaPacchetto(string pacchetto, List<string> note, string? radice = null)
	{
		// L'impronta tiene conto del contenuto del pacchetto, cosi' l'aggiornamento dell'SDK produce la sua cartella.
		string impronta = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(pacchetto))).Substring(0, 16).ToLowerInvariant();
		// The folder name is the first 16 lowercase hex characters of the package's SHA-256, under
		// radice or the local app data cache.
		string cartella = System.IO.Path.Combine(radice ?? System.IO.Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoroV2", "logix-sdk"), impronta);
		// A folder that already exists is reused as it is, without reading the zip again.
		if (!System.IO.Directory.Exists(cartella))
		{
			using var zip = System.IO.Compression.ZipFile.OpenRead(pacchetto);
			var file = zip.Entries.Where(e => e.FullName.StartsWith("lib/", StringComparison.OrdinalIgnoreCase) && e.Name.Length > 0 && e.FullName.Count(c => c == '/') == 2).ToList();
			var versioni = file.GroupBy(e => e.FullName.Split('/')[1], StringComparer.OrdinalIgnoreCase).ToList();
			// The framework with the highest score from Preferenza wins; frameworks it rejects are
			// ignored.
			var versione = versioni.Where(g => Preferenza(g.Key) is not null).OrderByDescending(g => Preferenza(g.Key))
				.FirstOrDefault();
			if (versione is null)
			{
				note.Add("il pacchetto non ha una cartella lib che .NET 10 carichi (net5.0–net10.0, netcoreapp, netstandard2.x); cartelle trovate: "
				         + (versioni.Count == 0 ? "nessuna" : string.Join(", ", versioni.Select(g => g.Key))));
				return null;
			}
			note.Add($"dal pacchetto uso lib/{versione.Key}");
			// Files are extracted to a .tmp folder that is then moved into place, so the final
			// folder never appears half written; a leftover .tmp is deleted first.
			string temp = cartella + ".tmp";
			if (System.IO.Directory.Exists(temp)) System.IO.Directory.Delete(temp, true);
			System.IO.Directory.CreateDirectory(temp);
			foreach (var e in versione)
			{
				string destinazione = System.IO.Path.GetFullPath(System.IO.Path.Combine(temp, e.Name));
				// Entries whose resolved path would fall outside the temporary folder are skipped.
				if (destinazione.StartsWith(System.IO.Path.GetFullPath(temp) + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
					e.ExtractToFile(destinazione, overwrite: true);
			}
			System.IO.Directory.Move(temp, cartella);
		}
		// Returns null if the chosen framework folder contains neither of the expected DLL names.
		return System.IO.Directory.GetFiles(cartella, "*.dll").FirstOrDefault(f => NomiDll.Contains(System.IO.Path.GetFileName(f), StringComparer.OrdinalIgnoreCase));
	}

	/// <summary>Il pacchetto dichiara le sue versioni .NET in cartelle lib/netX.Y: prima quelle che sappiamo consumare.</summary>
	public static int? Preferenza(string cartella)
	{
		// Only the major version counts for netX.Y, and only 5 through 10 are accepted, so net8.0
		// scores 8000 and net48 or net4.8 score null.
		var match = System.Text.RegularExpressions.Regex.Match(cartella ?? "", @"^net(\d+)\.(\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		if (match.Success)
		{
			int maggiore = int.Parse(match.Groups[1].Value);
			if (maggiore < 5 || maggiore > 10) return null;
			return maggiore * 1000;
		}
		match = System.Text.RegularExpressions.Regex.Match(cartella ?? "", @"^netcoreapp(\d)\.(\d)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		// netcoreapp3.1 scores 2000 + 30 + 1 = 2031, below every net5+ score.
		if (match.Success) return 2000 + int.Parse(match.Groups[1].Value) * 10 + int.Parse(match.Groups[2].Value);
		match = System.Text.RegularExpressions.Regex.Match(cartella ?? "", @"^netstandard2\.([01])$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		// netstandard2.0 scores 1020 and 2.1 scores 1021, the lowest accepted.
		if (match.Success) return 1020 + int.Parse(match.Groups[1].Value);
		return null;
	}

	private static IEnumerable<string> Elenca(string cartella, string filtro)
	{
		try
		{
			// Searches up to eight levels deep, skips folders it cannot read, and stops at 500
			// results.
			return System.IO.Directory.EnumerateFiles(cartella, filtro, new System.IO.EnumerationOptions
			{
				RecurseSubdirectories = true, MaxRecursionDepth = 8, IgnoreInaccessible = true
			}).Take(500).ToList();
		}
		catch (Exception) { return []; }
	}

	public static readonly IReadOnlyList<string> MetodiAmmessi =
	[
		"OpenLogixProjectAsync", "AddEventHandler", "GetAllExecutablesAsync",
		"PartialExportToXmlFileAsync", "PartialImportFromXmlFileAsync", "BuildAsync", "SaveAsync", "IsExecutableProtectedAsync", "IsExecutableLockedAsync",
		"IsSafetyLockedAsync", "Dispose",
	];

	/// <summary>
	/// The file names a client can have; every search compares against them without regard to case.
	/// </summary>
	public static readonly IReadOnlyList<string> NomiDll =
	[
		"RockwellAutomation.LogixDesigner.LogixProject.CSClient.dll",
		"RockwellAutomation.LogixDesigner.CSClient.dll",
	];

	private static Type? TrovaTipo(Assembly a, List<string> note)
	{
		// The fully qualified name is tried first, and is accepted only if it has a public static
		// OpenLogixProjectAsync.
		var diretto = a.GetType("RockwellAutomation.LogixDesigner.LogixProject", throwOnError: false);
		if (diretto is not null && HaApertura(diretto)) return diretto;
		Type[] tipi;
		try { tipi = a.GetTypes(); }
		catch (ReflectionTypeLoadException ex)
		{
			// Un tipo del client non si carica perche' manca una sua dipendenza.
			// Si continua con i tipi che si caricano, ma si scrive quali dipendenze mancano.
			tipi = ex.Types;
			// At most five distinct loader messages are kept, so the note stays short.
			var mancanti = ex.LoaderExceptions.Where(x => x is not null).Select(x => x!.Message).Distinct().Take(5);
			note.Add("dipendenze del client non caricate: " + string.Join(" | ", mancanti));
		}
		return tipi.FirstOrDefault(t => t is not null && t.Name == "LogixProject" && HaApertura(t));
	}

	private static bool HaApertura(Type t) => t.GetMethods(BindingFlags.Public | BindingFlags.Static)
		.Any(m => m.Name == "OpenLogixProjectAsync");

	/// <summary>Apre il progetto e gli registra i gestori degli eventi se possibile.</summary>
	public async Task<ProgettoSdk> ApriAsync(string percorso, RegistroSdk registro, CancellationToken ct)
	{
		// Determined before the call, so the registry is known to have gone to the open method or
		// not.
		bool conRegistratore = Riflessione.PasseraRegistratore(TipoProgetto, "OpenLogixProjectAsync", [percorso]);
		object progetto = await Riflessione.ChiamaAsync(TipoProgetto, null, "OpenLogixProjectAsync", registro, ct, percorso)
		                  ?? throw new InvalidOperationException("OpenLogixProjectAsync non ha restituito un progetto.");
		// The session is created before handlers are attached, because AddEventHandler is invoked
		// through it.
		var sessione = new ProgettoSdk(progetto, registro);
		// Se il metodo di apertura non ha accettato un registratore, gli eventi si registrano dopo, a progetto aperto.
		if (!conRegistratore)
		{
			// Only an AddEventHandler with exactly one parameter is used; its parameter type
			// decides which handler RegistratoreEventi builds.
			var aggiungi = Riflessione.Trova(progetto.GetType(), "AddEventHandler", 1);
			if (aggiungi is not null)
			{
				object? gestore = RegistratoreEventi.Per(aggiungi.GetParameters()[0].ParameterType, registro);
				if (gestore is not null)
				{
					// A failure while attaching handlers is recorded in the registry rather than
					// thrown, so the project that was opened is still returned.
					try { await sessione.ChiamaAsync("AddEventHandler", ct, gestore); }
					catch (Exception e) { registro.Eccezione("AddEventHandler", e); }
				}
			}
		}
		return sessione;
	}
}
