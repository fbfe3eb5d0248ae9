using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Zalvoro.V2.Sorgenti;
using Zalvoro.V2.Sorgenti.Logix;

namespace Zalvoro.V2.Logix.Ponte;

/// <summary>
/// Le operazioni sui progetti Logix fatte attraverso il Logix Designer SDK (<see cref="ProgettoSdk"/>).
///
/// Aprire una copia di lavoro sotto la cartella delle copie (<see cref="ApriAsync"/>), leggerne
/// unità, tag e dispositivi, esportare, compilare (<see cref="CompilaAsync"/>), importare
/// (<see cref="ImportaAsync"/>, che prima archivia il progetto) e salvare.
/// </summary>
public sealed class Lavoro(Func<ClienteSdk> cliente, RegistroSdk? registro = null)
{
    private readonly Func<ClienteSdk> _cliente = cliente;
    private readonly RegistroSdk _registro = registro ?? new RegistroSdk();

    /// <summary>Il limite dell'SDK per un file da importare.</summary>
    public const long LimiteByte = 30000L;

    public const string OltreIlLimite =
        "Un programma nuovo: generalo con meno routine e importa le altre una per file. Una routine sola oltre il " +
        "limite: dall'SDK non entra — riducila, o importala a mano in Studio 5000.";

    /// <summary>La prima versione di Logix Designer per cui la compilazione dall'SDK è documentata.</summary>
    public const int VersioneMinimaCompilazione = 37;

    // I progetti aperti, uno per commessa.
    private readonly Dictionary<string, Aperto> _aperti = new(StringComparer.Ordinal);

    public const string NotaArchivio =
        "Copia del file .ACD su disco: le modifiche fatte e non ancora salvate (import precedenti compresi) li' non ci sono.";

    public IReadOnlyDictionary<string, Aperto> Aperti => _aperti;

    /// <summary>Un progetto aperto sul Logix Designer SDK, col suo percorso e la sua identità letta.</summary>
    public sealed class Aperto
    {
        public required ProgettoSdk Sdk { get; init; }
        public required string Percorso { get; init; }
        public string Nome => Path.GetFileNameWithoutExtension(Percorso);
        public bool DiSicurezza { get; set; }
        public bool SicurezzaNota { get; set; } // vero se si sa se il progetto ha un'applicazione di sicurezza
        public string Versione { get; set; } = "";
        public string Controller { get; set; } = "";
        public string Modello { get; set; } = "";
        public string Sicurezza { get; set; } = "";
    }

    #region cartella e percorsi

    // La cartella delle copie è la sola radice nella quale Zalvoro scrive o propone di compilare, e si
    // dichiara: /impostazioni rockwell copie <cartella>. Niente predefinito — una scrittura senza
    // cartella dichiarata è un progetto aperto dove non si sapeva di lavorare.
    /// <summary>La cartella delle copie: completa, e non la radice di un'unità (sarebbe un argine largo come il disco).</summary>
    public static string Radice(string radice)
    {
        var r = (radice ?? "").Trim();
        if (r.Length == 0)
        {
            throw new InvalidOperationException(
                "La cartella delle copie di lavoro Rockwell non e' dichiarata («/impostazioni rockwell " +
                "copie <cartella>»). Finche' non c'e', nessun progetto e' una copia: non si apre, non si scrive, " +
                "non si compila.");
        }

        if (!Path.IsPathFullyQualified(r))
        {
            throw new InvalidOperationException(
                $"La cartella delle copie «{r}» non e' un percorso completo.");
        }

        var c = Path.TrimEndingDirectorySeparator(Path.GetFullPath(r));
        var radiceUnita = Path.GetPathRoot(c);
        if (radiceUnita is not null && string.Equals(Path.TrimEndingDirectorySeparator(radiceUnita), c, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"La cartella delle copie «{c}» e' la radice di un'unita': troppo larga per essere un cancello.");
        }

        // Anche una cartella larga quanto casa non è un cancello: la cartella utente, Documenti, la scrivania.
        foreach (var larga in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        })
        {
            if (larga.Length > 0 && string.Equals(Path.TrimEndingDirectorySeparator(larga), c, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"La cartella delle copie «{c}» e' una cartella dell'utente: troppo larga per essere un cancello.");
            }
        }

        return c;
    }

    /// <summary>Il percorso sta *sotto* la radice.</summary>
    public static bool Sotto(string percorso, string radice)
    {
        // Un percorso illeggibile non sta da nessuna parte.
        try
        {
            var pieno = Path.GetFullPath(percorso);
            return pieno.StartsWith(radice + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    // Ogni operazione usa il progetto aperto dalla chiamata *per questo* nome: più commesse sono più
    // progetti aperti, e mescolarli — o sostituire in silenzio chi c'era — è il contrario di un fascicolo.
    private Aperto Richiedi(string progetto)
    {
        if (_aperti.TryGetValue(progetto, out var aperto)) return aperto;
        throw new InvalidOperationException(
            "Nessun progetto Logix aperto per questa commessa: apri la copia di lavoro.");
    }

    // Ciò che scrive si scrive solo nella copia: il progetto di chi lo possiede non si tocca. Si
    // rilegge a ogni chiamata — un '/impostazioni rockwell copie' a metà lavoro deve chiudere, non aprire.
    private Aperto RichiediCopia(string progetto, string radiceCopie)
    {
        var aperto = Richiedi(progetto);
        string radice = Radice(radiceCopie);
        if (!Sotto(aperto.Percorso, radice))
        {
            throw new InvalidOperationException(
                $"«{aperto.Percorso}» non sta sotto la cartella delle copie «{radice}»: non si scrive e non si compila.");
        }

        return aperto;
    }
    #endregion

    // I progetti fra cui scegliere: i .ACD della cartella delle copie, al più 200, in ordine di percorso.
    /// <summary>L'elenco dei progetti della cartella: nomi e percorsi, niente identità — quella si legge aprendo.</summary>
    public object Sessioni(string radiceCopie)
    {
        var radice = Radice(radiceCopie);
        if (!Directory.Exists(radice))
        {
            throw new InvalidOperationException($"La cartella delle copie «{radice}» non esiste.");
        }

        var percorsi = Directory
            .EnumerateFiles(radice, "*.ACD", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 4, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive })
            .Take(200)
            .ToList();
        return new
        {
            progetti = percorsi
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Select(f => new { percorso = f, nome = Path.GetFileNameWithoutExtension(f), aperto = _aperti.Values.Any(a => string.Equals(a.Percorso, f, StringComparison.OrdinalIgnoreCase)) })
                .ToArray(),
        };
    }

    /// <summary>
    /// Apre una copia di lavoro col Logix Designer SDK e legge l'identità: versione, controllore,
    /// modello, sicurezza. Solo un .ACD sotto la cartella delle copie.
    /// </summary>
    public async Task<object> ApriAsync(string progetto, string percorso, string radiceCopie, CancellationToken ct)
    {
        var radice = Radice(radiceCopie);
        string pieno;
        try
        {
            pieno = Path.GetFullPath(percorso);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new InvalidOperationException($"Percorso di progetto non valido: «{percorso}».");
        }

        if (!Sotto(pieno, radice))
        {
            throw new InvalidOperationException(
                $"«{pieno}» non sta sotto la cartella delle copie «{radice}». Zalvoro apre solo copie di lavoro: fai la copia del progetto li' dentro.");
        }

        if (!string.Equals(Path.GetExtension(pieno), ".ACD", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"«{pieno}» non e' un progetto .ACD.");
        }

        if (!File.Exists(pieno))
        {
            throw new InvalidOperationException($"Il progetto «{pieno}» non c'e'.");
        }

        if (_aperti.Remove(progetto, out var vecchio))
        {
            vecchio.Sdk.Dispose();
        }

        _registro.Inizia();
        var sdk = await _cliente().ApriAsync(pieno, _registro, ct);
        var aperto = new Aperto { Sdk = sdk, Percorso = pieno };
        _aperti[progetto] = aperto;

        await LeggiIdentitaAsync(aperto, ct);
        return new
        {
            percorso = aperto.Percorso,
            nome = aperto.Nome,
            versione = aperto.Versione,
            controller = aperto.Controller,
            modello = aperto.Modello,
            sicurezza = aperto.Sicurezza,
            diSicurezza = aperto.DiSicurezza,
            sicurezzaNota = aperto.SicurezzaNota,
        };
    }

    // L'identità del progetto: versione e controllore dall'export della prima unità eseguibile, poi la
    // sicurezza — un import parziale toglie le firme di sicurezza (GR001D p. 29).
    private async Task LeggiIdentitaAsync(Aperto a, CancellationToken ct)
    {
        try
        {
            var frammento = (await EseguibiliAsync(a, ct)).FirstOrDefault();
            if (frammento is not null)
            {
                var tmp = Path.Combine(Path.GetTempPath(), $"zalvoro-logix-{Guid.NewGuid():n}.L5X");
                try
                {
                    await a.Sdk.ChiamaAsync("PartialExportToXmlFileAsync", ct, frammento, tmp);
                    string? errore = null;
                    var doc = XmlL5x.Carica(File.ReadAllText(tmp), out errore);
                    a.Versione = (string?)doc?.Root?.Attribute("SoftwareRevision") ?? "";
                    var controller = doc?.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Controller");
                    a.Controller = (string?)controller?.Attribute("Name") ?? "";
                    a.Modello = (string?)controller?.Attribute("ProcessorType") ?? "";
                }
                finally
                {
                    try { File.Delete(tmp); } catch { }
                }
            }
        }
        catch (Exception ex)
        {
            a.Sdk.Registro.Eccezione("identita", ex);
        }

        try
        {
            object? risposta = await a.Sdk.ChiamaAsync("IsSafetyLockedAsync", ct);
            a.DiSicurezza = true;
            a.SicurezzaNota = true;
            a.Sicurezza = "progetto con applicazione di sicurezza (IsSafetyLockedAsync ha risposto " +
                          $"{Descrizione.Testo(risposta)}). Regola [DEDOTTO]: qualunque risposta vale " +
                          "«sicurezza». Se il controllore e' standard, la regola e' sbagliata: annota il " +
                          "valore restituito e segui docs/ROCKWELL.md, parte B.3";
        }
        catch (Exception ex)
        {
            // Senza risposta: un modello GuardLogix è di sicurezza; un messaggio che dice «non di
            // sicurezza» basta a saperlo; altrimenti la sicurezza resta non nota.
            var messaggio = ex.GetBaseException().Message;
            if (ModelloDiSicurezza(a.Modello))
            {
                a.DiSicurezza = true;
                a.SicurezzaNota = true;
                a.Sicurezza = $"controllore {a.Modello}: GuardLogix, trattato come progetto di sicurezza";
            }
            else if (NonDiSicurezza(messaggio))
            {
                a.DiSicurezza = false;
                a.SicurezzaNota = true;
                a.Sicurezza = "nessuna applicazione di sicurezza: l'SDK dice che il controllore non e' di sicurezza " +
                              $"(IsSafetyLockedAsync: {messaggio})";
            }
            else
            {
                a.DiSicurezza = false;
                a.SicurezzaNota = false;
                a.Sicurezza = $"non nota: IsSafetyLockedAsync non ha risposto ({messaggio}), e un errore non dice " +
                              "che il progetto non ha sicurezza";
            }
        }
    }

    /// <summary>Un modello di controllore GuardLogix: il numero di catalogo finisce con «S» (e al più una cifra).</summary>
    public static bool ModelloDiSicurezza(string modello) =>
        Regex.IsMatch(modello ?? "", @"^\d{4}-L\w*S\d?$", RegexOptions.IgnoreCase);

    public static bool NonDiSicurezza(string messaggio) =>
        Regex.IsMatch(messaggio ?? "", @"not\s+a\s+safety|non-safety|no\s+safety|safety\s+(?:is\s+)?not\s+(?:supported|available|present)|does\s+not\s+(?:support|have)\s+(?:a\s+)?safety", RegexOptions.IgnoreCase);

    public void Chiudi(string progetto)
    {
        if (_aperti.Remove(progetto, out var aperto)) aperto.Sdk.Dispose();
    }

    public void ChiudiTutto()
    {
        foreach (var a in _aperti.Values) a.Sdk.Dispose();
        _aperti.Clear();
    }

    // Gli XPath delle unità eseguibili del progetto (AddOnInstructions e routine dei programmi), come li
    // restituisce GetAllExecutablesAsync: un array, un elenco, o niente.
    private static async Task<IReadOnlyList<string>> EseguibiliAsync(Aperto a, CancellationToken ct)
    {
        var restituito = await a.Sdk.ChiamaAsync("GetAllExecutablesAsync", ct);
        return restituito switch
        {
            string[] tutti => tutti,
            IEnumerable<string> numerati => [.. numerati],
            _ => [],
        };
    }

    /// <summary>
    /// I dispositivi del progetto: un controllore, il suo modello, la versione.
    /// </summary>
    public object Dispositivi(string progetto)
    {
        var a = Richiedi(progetto);
        var nome = a.Controller.Length > 0 ? a.Controller : a.Nome;
        return new
        {
            dispositivi = new[] { new { id = Normalizza(nome), nome, tipo = a.Modello, rete = a.Versione } },
        };
    }

    private static string Normalizza(string nome) => Regex.Replace(nome.Trim(), @"\s+", "_");

    /// <summary>
    /// Le unità del progetto: AddOnInstructions e routine dei programmi, col loro XPath e, per le prime
    /// 300, se sono protette. Un'unità si elenca una volta sola.
    /// </summary>
    public async Task<object> UnitaAsync(string progetto, CancellationToken ct)
    {
        var a = Richiedi(progetto);
        var fuori = new List<object>();
        var viste = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var xpath in await EseguibiliAsync(a, ct))
        {
            var parti = XPathLogix.Parti(xpath);
            string? nomeAoi = parti.FirstOrDefault(p => p.Key == "AddOnInstructionDefinition").Value;
            string? nomeProgramma = parti.FirstOrDefault(p => p.Key == "Program").Value;
            string? nomeRoutine = parti.LastOrDefault(p => p.Key == "Routine").Value;

            string nome;
            string tipo;
            string contenitore;
            string indirizzo;
            if (nomeAoi is not null)
            {
                nome = nomeAoi;
                tipo = "AOI";
                contenitore = "AddOnInstructionDefinitions";
                indirizzo = XPathLogix.Aoi(nomeAoi);
            }
            else if (nomeRoutine is not null)
            {
                nome = nomeRoutine;
                tipo = "ROUTINE";
                contenitore = nomeProgramma ?? "";
                indirizzo = xpath.TrimStart('/');
            }
            else
            {
                continue;
            }

            if (!viste.Add($"{tipo}|{contenitore}|{nome}"))
            {
                continue;
            }

            bool? daImportare = null;
            if (fuori.Count < 300)
            {
                try
                {
                    daImportare = await a.Sdk.ChiamaAsync("IsExecutableProtectedAsync", ct, indirizzo) is true;
                }
                catch (Exception)
                {
                    daImportare = null;
                }
            }

            fuori.Add(new { nome, tipo, contenitore, righe = "", daImportare, xpath = indirizzo });
        }

        return new { unita = fuori };
    }

    #region variabili, esporta

    /// <summary>
    /// I tag di una tabella del progetto (il controllore, o un programma): nome, tipo con le dimensioni,
    /// alias e commento, letti da un export parziale.
    /// </summary>
    public async Task<object> VariabiliAsync(string progetto, string tabella, CancellationToken ct)
    {
        var a = Richiedi(progetto);
        var tmp = Path.Combine(Path.GetTempPath(), $"zalvoro-logix-tag-{Guid.NewGuid():n}.L5X");
        try
        {
            await a.Sdk.ChiamaAsync("PartialExportToXmlFileAsync",
                ct, XPathLogix.TuttiITag(tabella), tmp);
            string? errore = null;
            var doc = XmlL5x.Carica(File.ReadAllText(tmp), out errore) ??
                      throw new InvalidOperationException($"L'export dei tag non si legge: {errore}");
            var tag = doc.Descendants().Where(e => e.Name.LocalName == "Tag")
                .Select(t =>
                {
                    var dimensioni = (string?)t.Attribute("Dimensions");
                    var dichiarazione = (string?)t.Attribute("DataType") + (dimensioni is { Length: > 0 } ? "[" + dimensioni + "]" : "");
                    return new
                    {
                        nome = (string?)t.Attribute("Name") ?? "",
                        dichiarazione,
                        alias = (string?)t.Attribute("AliasFor") ?? "",
                        commento = t.Elements().FirstOrDefault(e => e.Name.LocalName == "Description")?.Value.Trim() ?? "",
                    };
                }).ToArray();
            return new
            {
                tabelle = new[] { new { nome = tabella.Length == 0 ? "Controller" : tabella, controller = "", tag } },
            };
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// Esporta in un file .L5X un'unità del progetto aperto (un AOI, una routine o un tipo) e dice come si
    /// chiama, di che tipo è, quanto è grande e a quale indirizzo XPath si è trovata.
    /// </summary>
    public async Task<object> EsportaAsync(string progetto, string nome, string destinazione, CancellationToken ct)
    {
        var a = Richiedi(progetto);
        if (!Path.IsPathFullyQualified(destinazione ?? ""))
        {
            throw new InvalidOperationException("La destinazione dell'export deve essere un percorso completo.");
        }

        string indirizzo = await IndirizzoAsync(a, nome, ct);
        Directory.CreateDirectory(Path.GetDirectoryName(destinazione)!);
        await a.Sdk.ChiamaAsync("PartialExportToXmlFileAsync", ct, indirizzo, destinazione);

        // La riga esportata dice come si chiama davvero e di che tipo è, che spesso non coincidono con
        // l'indirizzo chiesto.
        string? errore = null;
        var bersaglio = XmlL5x.Carica(File.ReadAllText(destinazione), out errore)?.Descendants()
            .FirstOrDefault(e => (string?)e.Attribute("Use") == "Target");
        return new
        {
            nome = (string?)bersaglio?.Attribute("Name") ?? nome,
            tipo = (string?)bersaglio?.Attribute("Type") ?? "",
            @byte = new FileInfo(destinazione).Length,
            indirizzo,
        };
    }

    // «Programma/Routine» o solo «Routine», un AOI o un tipo: l'XPath dell'unità fra gli eseguibili del
    // progetto; se nessuna corrisponde, quello di un tipo dati con quel nome.
    private static async Task<string> IndirizzoAsync(Aperto a, string nome, CancellationToken ct)
    {
        var parti = (nome ?? "").Split('/', '.');
        string cercato = parti[^1];
        string? programma = parti.Length > 1 ? parti[0] : null;
        var candidati = new List<string>();
        foreach (var xpath in await EseguibiliAsync(a, ct))
        {
            var pezzi = XPathLogix.Parti(xpath);
            string? aoi = pezzi.FirstOrDefault(p => p.Key == "AddOnInstructionDefinition").Value;
            if (aoi is not null)
            {
                if (string.Equals(aoi, cercato, StringComparison.OrdinalIgnoreCase))
                {
                    candidati.Add(XPathLogix.Aoi(aoi));
                }

                continue;
            }

            string? prog = pezzi.FirstOrDefault(p => p.Key == "Program").Value;
            string? routine = pezzi.LastOrDefault(p => p.Key == "Routine").Value;
            if (routine is null || !string.Equals(routine, cercato, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (programma is null || string.Equals(prog, programma, StringComparison.OrdinalIgnoreCase))
            {
                candidati.Add(xpath.TrimStart('/')); // «Program[@Name=...]/Routine[@Name=...]»
            }
        }

        candidati = candidati.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (candidati.Count == 1)
        {
            return candidati[0];
        }

        if (candidati.Count > 1)
        {
            throw new InvalidOperationException(
                $"«{nome}» c'e' in piu' posti: {string.Join(", ", candidati)}. Indica il programma: «Programma/{cercato}».");
        }

        return XPathLogix.Tipo(cercato); // un tipo dati con quel nome
    }
    #endregion

    /// <summary>
    /// Compila la copia di lavoro aperta col Logix Designer SDK: errori, avvisi e messaggi (al più 200),
    /// letti dal registro dell'SDK e dall'esito dichiarato da <c>BuildAsync</c>.
    /// <para>
    /// La compilazione dall'SDK è documentata dalla v37 (note della Logix Designer SDK 2.01):
    /// su progetti più vecchi, o di versione illeggibile, Zalvoro non compila.
    /// </para>
    /// </summary>
    public async Task<object> CompilaAsync(string progetto, bool soloErrori, string radiceCopie, CancellationToken ct)
    {
        var a = RichiediCopia(progetto, radiceCopie);
        var versione = VersioneMaggiore(a.Versione);
        if (versione is null)
        {
            throw new InvalidOperationException(
                $"Non si legge la versione del progetto, e la compilazione dal Logix Designer SDK e' " +
                $"documentata solo per Logix Designer v{VersioneMinimaCompilazione} e successive (note della " +
                "SDK 2.01): non si tenta alla cieca.");
        }

        if (versione < VersioneMinimaCompilazione)
        {
            throw new InvalidOperationException(
                $"Il progetto e' v{versione}: il Logix Designer SDK compila solo progetti " +
                $"v{VersioneMinimaCompilazione} e successivi (note di rilascio della Logix Designer SDK 2.01). " +
                "Compila da Studio 5000, o converti il progetto: la conversione e' una decisione di chi lo " +
                "possiede, e Zalvoro non la fa.");
        }

        RegistroSdk registro = a.Sdk.Registro;
        registro.Inizia();
        object? restituito = null;
        string? eccezione = null;
        try
        {
            restituito = await a.Sdk.ChiamaAsync("BuildAsync", ct);
            registro.Risultato("BuildAsync", restituito);
        }
        catch (FirmaSdkException)
        {
            throw; // il ponte e l'SDK non combaciano: non è un esito di compilazione
        }
        catch (Exception ex) when (GuastoDelServizio(ex))
        {
            throw; // niente licenza, niente servizio: qui non c'è né esito né errore carpibili
        }
        catch (Exception ex)
        {
            // BuildAsync ha lanciato per un errore del progetto: conta come esito, non come guasto.
            eccezione = $"{ex.GetType().Name}: {ex.Message}";
        }

        var esito = EsitoBuildLogix.Leggi(registro.Righe, EsitoDichiarato(restituito), eccezione);
        var messaggi = esito.Messaggi
            .Where(m => !soloErrori || m.Gravita == "errore")
            .ToList();
        return new
        {
            errori = esito.Errori,
            avvisi = esito.Avvisi,
            messaggi = messaggi.Take(200)
                .Select(m => new { gravita = m.Gravita, oggetto = m.Oggetto, riga = m.Riga, colonna = (int?)null, codice = m.Codice, testo = m.Testo })
                .ToArray(),
            totale = messaggi.Count,
            troncati = messaggi.Count > 200,
            certezza = esito.Certezza,
            verificata = esito.Verificata,
            righe = registro.Grezzo,
        };
    }

    // Un guasto del *servizio* dell'SDK (RPC, licenza, autenticazione, connessione) non è un esito
    // di compilazione: chi lo trova lo rilancia.
    /// <summary>Un'eccezione Rpc o di licenza, anche avvolta: il servizio dell'SDK falla, non risponde.</summary>
    public static bool GuastoDelServizio(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e.GetType().Name.Contains("RpcException", StringComparison.Ordinal))
            {
                return true;
            }
        }

        // Senza un'eccezione RPC nella catena, il guasto si riconosce dal testo.
        return Regex.IsMatch(ex.GetBaseException().Message, @"\blicen[sc]e|53204|StatusCode\s*=\s*""?(?:Unavailable|Unauthenticated|PermissionDenied)\b|connection\s+refused|FactoryTalk|access\s+token|authenticat",
            RegexOptions.IgnoreCase);
    }

    /// <summary>L'esito dichiarato da <c>BuildAsync</c>, se la risposta lo dice: null se non lo dice.</summary>
    public static bool? EsitoDichiarato(object? restituito)
    {
        if (restituito is bool b) return b;
        if (restituito is null) return null;
        foreach (var nome in new[] { "Succeeded", "Success", "Successful", "IsSuccess", "Ok", "Result", "BuildSucceeded" })
        {
            var p = restituito.GetType().GetProperty(nome);
            if (p?.PropertyType == typeof(bool))
            {
                try
                {
                    return (bool)p.GetValue(restituito)!;
                }
                catch
                {
                }
            }
        }

        return null;
    }

    /// <summary>La versione di Logix Designer da «v38-01-00-18.397»: un confronto fra versioni è un confronto fra numeri.</summary>
    public static int? VersioneMaggiore(string versione)
    {
        var m = Regex.Match(versione ?? "", @"^\s*[vV]?\s*(\d{1,3})");
        return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Importa un file .L5X parziale nella copia di lavoro aperta: una routine, un AOI, un programma
    /// nuovo o un tipo dati nuovo.
    /// <para>
    /// Prima dell'import si controlla il file (al più <see cref="LimiteByte"/> byte, un solo bersaglio col
    /// nome atteso, le osservazioni del lettore, una versione non più nuova del progetto), che il progetto
    /// non abbia un'applicazione di sicurezza e che lo si sappia, che i tag nuovi del file non esistano già
    /// e che ciò che si sostituisce non sia protetto. Un programma o un tipo che esistono già non si
    /// sostituiscono.
    /// </para>
    /// <para>
    /// Prima di scrivere si archivia il .ACD e, se si sostituisce, si esporta com'era. Dopo l'import si
    /// verifica che l'unità ci sia e, per routine e AOI, che la logica nel progetto sia quella del file;
    /// se non torna, la copia non va salvata.
    /// </para>
    /// </summary>
    public async Task<object> ImportaAsync(string progetto, string sorgente, string nomeAtteso, string radiceCopie, string archivio, CancellationToken ct)
    {
        var a = RichiediCopia(progetto, radiceCopie);
        if (!Path.IsPathFullyQualified(archivio ?? ""))
        {
            throw new InvalidOperationException("La cartella dell'archivio deve essere un percorso completo.");
        }

        if (!File.Exists(sorgente))
        {
            throw new InvalidOperationException($"Il file da importare non c'e': {sorgente}");
        }

        long byte_ = new FileInfo(sorgente).Length;
        if (byte_ > LimiteByte)
        {
            throw new InvalidOperationException(
                $"Il file e' di {byte_} byte: un file di operazione del Logix Designer SDK non supera i 30 kB (GR001D p. 7), e un L5X " +
                "non si divide a mano senza rompere l'import. " + OltreIlLimite);
        }

        string testo = File.ReadAllText(sorgente);
        var lettore = new LettoreL5x();
        var dichiarazioni = lettore.Dichiarazioni(testo);
        if (dichiarazioni.Count != 1 ||
            !string.Equals(dichiarazioni[0].Nome, nomeAtteso, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Il file deve avere un solo bersaglio chiamato «{nomeAtteso}»; ne ha {dichiarazioni.Count}" +
                (dichiarazioni.Count > 0 ? ": " + string.Join(", ", dichiarazioni.Select(d => d.Tipo + " " + d.Nome)) : "") + ".");
        }

        var osservazioni = lettore.Osservazioni(testo);
        if (osservazioni.Count > 0)
        {
            throw new InvalidOperationException(
                "Il file non passa i controlli e non va all'SDK: " + string.Join("; ", osservazioni));
        }

        string? errore = null;
        XDocument doc = XmlL5x.Carica(testo, out errore)!;
        XElement bersaglio = doc.Descendants().First(e => (string?)e.Attribute("Use") == "Target");
        string tipo = bersaglio.Name.LocalName; // AddOnInstructionDefinition, Routine, DataType, Program o altro
        int? versFile = VersioneMaggiore((string?)doc.Root!.Attribute("SoftwareRevision") ?? "");
        int? versProgetto = VersioneMaggiore(a.Versione);
        if (versFile is not null && versProgetto is not null && versFile > versProgetto)
        {
            throw new InvalidOperationException(
                $"Il file e' di Logix Designer v{versFile}, il progetto e' v{versProgetto}: un file piu' nuovo " +
                "del progetto non entra.");
        }

        if (a.DiSicurezza)
        {
            throw new InvalidOperationException(
                $"Il progetto ha un'applicazione di sicurezza ({a.Sicurezza}). Un import parziale toglie le " +
                "firme di sicurezza (GR001D p. 29): su un progetto GuardLogix Zalvoro non importa niente. Fallo da " +
                "Studio 5000, con chi firma la sicurezza.");
        }

        if (!a.SicurezzaNota)
        {
            throw new InvalidOperationException(
                $"Non si sa se il progetto ha un'applicazione di sicurezza ({a.Sicurezza}). Un import " +
                "parziale toglie le firme di sicurezza (GR001D p. 29): senza saperlo Zalvoro non importa. " +
                "Riapri la copia quando il servizio dell'SDK risponde; se l'errore resta, annotalo nella " +
                "procedura di prova (docs/ROCKWELL.md, parte B.3).");
        }

        var eseguibili = await EseguibiliAsync(a, ct);
        string xpath;
        string collisione;
        bool esiste;
        switch (tipo)
        {
            case "Routine":
            {
                // La routine entra nel programma che la contiene nel file: quel programma deve esserci già.
                string programma = bersaglio.Ancestors().FirstOrDefault(e => e.Name.LocalName == "Program")?.Attribute("Name")
                    ?.Value ?? throw new InvalidOperationException("La routine non e' dentro un programma di contesto.");
                xpath = XPathLogix.Routine(programma, nomeAtteso);
                esiste = eseguibili.Any(x => Uguale(x, xpath));
                if (!eseguibili.Any(x => XPathLogix.Parti(x).Any(p => p.Key == "Program" && string.Equals(p.Value, programma, StringComparison.OrdinalIgnoreCase))))
                {
                    throw new InvalidOperationException(
                        $"Il programma «{programma}» non c'e' nel progetto (o non ha routine): la routine non ha dove entrare.");
                }

                collisione = "OverwriteOnColl";
                break;
            }
            case "AddOnInstructionDefinition":
                xpath = XPathLogix.Aoi(nomeAtteso);
                esiste = eseguibili.Any(x => XPathLogix.Parti(x).Any(p => p.Key == "AddOnInstructionDefinition" && string.Equals(p.Value, nomeAtteso, StringComparison.OrdinalIgnoreCase)));
                collisione = "OverwriteOnColl";
                break;
            case "Program":
                xpath = XPathLogix.Programma(nomeAtteso);
                esiste = eseguibili.Any(x => XPathLogix.Parti(x).Any(p => p.Key == "Program" && string.Equals(p.Value, nomeAtteso, StringComparison.OrdinalIgnoreCase)));
                if (esiste)
                {
                    throw new InvalidOperationException(
                        $"Il programma «{nomeAtteso}» esiste gia': un programma intero non si sostituisce, " +
                        "perche' riporterebbe i suoi tag ai valori del file. Importa le sue routine una per una.");
                }

                collisione = "DiscardOnColl";
                break;
            case "DataType":
                // Un tipo che esiste già non si sostituisce: cambierebbe la struttura di ogni suo tag.
                xpath = XPathLogix.Tipo(nomeAtteso);
                esiste = await EsportabileAsync(a, xpath, ct);
                if (esiste)
                {
                    throw new InvalidOperationException(
                        $"Il tipo «{nomeAtteso}» esiste gia': cambiare un tipo esistente cambia la struttura di ogni tag " +
                        "di quel tipo e ne riporta i valori. Non si sostituisce da qui.");
                }

                collisione = "DiscardOnColl";
                break;
            default:
                throw new InvalidOperationException(
                    $"Un {tipo} non si importa da qui: routine, programmi nuovi, AOI e tipi nuovi (GR001D p. 30).");
        }

        // I tag che il file porta fuori dal bersaglio non devono esistere già nel progetto.
        List<XElement> tagNuovi = doc.Descendants()
            .Where(e => e.Name.LocalName == "Tag" && !e.Ancestors().Contains(bersaglio))
            .ToList();
        if (tagNuovi.Count > 0)
        {
            await ControllaTagNuoviAsync(a, tagNuovi, ct);
        }

        if (esiste && tipo is "Routine" or "AddOnInstructionDefinition")
        {
            foreach (string metodo in new[] { "IsExecutableProtectedAsync", "IsExecutableLockedAsync" })
            {
                // Una risposta che non arriva non dice che l'unità non è protetta: senza saperlo non si sostituisce.
                object? risposta;
                try
                {
                    risposta = await a.Sdk.ChiamaAsync(metodo, ct, xpath);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Non si riesce a sapere se «{nomeAtteso}» e' protetta ({metodo}: {ex.GetBaseException().Message}): non la sostituisco senza saperlo.");
                }

                if (risposta is true)
                {
                    throw new InvalidOperationException(
                        $"«{nomeAtteso}» e' protetta: e' di chi l'ha protetta, e Zalvoro non la sostituisce. Nessuna " +
                        "eccezione, nessuna impostazione.");
                }
            }
        }

        Directory.CreateDirectory(archivio);
        var (archiviato, byteArchivio, shaArchivio) = Archivia(a, archivio);

        // La copia di ciò che si sostituisce, prima di sostituirlo.
        string? prima = null;
        string tipoPrima = "";
        if (esiste)
        {
            string radiceArchivio = archivio;
            prima = Path.Combine(radiceArchivio, $"{nomeAtteso}.prima-{DateTime.Now:yyyyMMdd-HHmmss}.L5X");
            try
            {
                await a.Sdk.ChiamaAsync("PartialExportToXmlFileAsync", ct, xpath, prima);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"La copia di «{nomeAtteso}» prima di sostituirla non e' riuscita ({ex.GetBaseException().Message}): l'import non parte.");
            }

            XDocument? frammento = XmlL5x.Carica(File.ReadAllText(prima), out errore);
            var regole = frammento is null
                ? new List<RilievoL5x>()
                : ValidatoreL5x.RegoleDiImport(frammento)
                    .Where(r => r.Codice is "sicurezza" or "protetto").ToList();
            if (regole.Count > 0)
            {
                throw new InvalidOperationException(
                    $"«{nomeAtteso}» nel progetto e' {regole[0].Testo}: l'import non parte.");
            }

            tipoPrima = (string?)frammento?.Descendants().FirstOrDefault(e => (string?)e.Attribute("Use") == "Target")?.Attribute("Type") ?? "";
        }

        RegistroSdk registro = a.Sdk.Registro;
        registro.Inizia();
        await a.Sdk.ChiamaAsync("PartialImportFromXmlFileAsync", ct, xpath, sorgente, collisione);

        // Si rilegge ciò che c'è dopo l'import: routine, AOI e programmi fra gli eseguibili del progetto
        // (e per routine e AOI anche la loro logica), un tipo dati esportandolo.
        string stato = "";
        bool arrivato;
        if (tipo is "Routine" or "AddOnInstructionDefinition" or "Program")
        {
            var dopo = await EseguibiliAsync(a, ct);
            string chiave = tipo == "Program" ? "Program" : "AddOnInstructionDefinition";
            arrivato = tipo == "Routine"
                ? dopo.Any(x => Uguale(x, xpath))
                : dopo.Any(x => XPathLogix.Parti(x).Any(p => p.Key == chiave && string.Equals(p.Value, nomeAtteso, StringComparison.OrdinalIgnoreCase)));
            if (!arrivato)
            {
                stato = "dopo l'import non compare fra gli eseguibili del progetto";
            }
            else if (tipo is "Routine" or "AddOnInstructionDefinition")
            {
                (bool uguali, string difetto) = await StessaLogicaAsync(a, xpath, bersaglio, ct);
                arrivato = uguali;
                stato = difetto;
            }
        }
        else
        {
            arrivato = await EsportabileAsync(a, xpath, ct);
            if (!arrivato)
            {
                stato = "dopo l'import non si esporta";
            }
        }

        if (!arrivato)
        {
            throw new InvalidOperationException(
                $"Import eseguito dall'SDK ma «{nomeAtteso}» {stato}: stato incerto. Non salvare: chiudi " +
                $"la copia senza salvarla e riaprila. Archivio del file di progetto su disco: {archiviato}" +
                (prima is null ? "." : $"; copia di «{nomeAtteso}» com'era prima: {prima}.") +
                $" Indirizzo usato: {xpath}, collisione {collisione}.");
        }

        return new
        {
            nome = nomeAtteso,
            tipo = tipo.ToUpperInvariant() == "ADDONINSTRUCTIONDEFINITION" ? "AOI" : tipo.ToUpperInvariant(),
            sostituito = esiste,
            tipoPrima,
            tipoFile = (string?)bersaglio.Attribute("Type") ?? "",
            archivio = archiviato,
            archivioNota = NotaArchivio,
            prima = prima ?? "",
            progetto = a.Percorso,
            indirizzo = xpath,
            collisione,
            verificata = arrivato,
            tagImportati = tagNuovi.Select(t => (string?)t.Attribute("Name") ?? "").ToArray(),
            righe = registro.Grezzo,
        };
    }

    // Due XPath uguali a meno della «/» iniziale e delle maiuscole.
    private static bool Uguale(string x, string y) =>
        string.Equals(x.TrimStart('/'), y.TrimStart('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Dopo l'import, la logica di ogni routine del file è quella che il progetto riesporta? Si
    /// confrontano le righe di testo, routine per routine.
    /// </summary>
    private static async Task<(bool uguali, string difetto)> StessaLogicaAsync(Aperto a, string xpath, XElement bersaglio, CancellationToken ct)
    {
        string tmp = Path.Combine(Path.GetTempPath(), $"zalvoro-logix-verifica-{Guid.NewGuid():n}.L5X");
        try
        {
            try
            {
                await a.Sdk.ChiamaAsync("PartialExportToXmlFileAsync", ct, xpath, tmp);
            }
            catch (Exception ex)
            {
                return (false, $"dopo l'import non si riesporta ({ex.GetBaseException().Message})");
            }

            string? errore = null;
            XDocument? esportato = XmlL5x.Carica(File.ReadAllText(tmp), out errore);
            XElement? riesportato = esportato?.Descendants().FirstOrDefault(e =>
                e.Name.LocalName == bersaglio.Name.LocalName && string.Equals((string?)e.Attribute("Name"), (string?)bersaglio.Attribute("Name"), StringComparison.OrdinalIgnoreCase));
            if (riesportato is null)
            {
                return (false, "dopo l'import la riesportazione non lo contiene" + (errore is { Length: > 0 } ? $" ({errore})" : ""));
            }

            var giusta = Logica(bersaglio);
            var appena = Logica(riesportato);
            foreach (var (nome, logica) in giusta)
            {
                if (!appena.TryGetValue(nome, out var uscita))
                {
                    return (false, $"dopo l'import la routine «{nome}» non si ritrova nella riesportazione");
                }

                if (!string.Equals(uscita, logica, StringComparison.Ordinal))
                {
                    return (false, $"dopo l'import la logica di «{nome}» nel progetto non e' quella del file");
                }
            }

            return (true, "");
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// La logica di un frammento: per ogni routine, le righe di testo dei segmenti ST e dei rung.
    /// </summary>
    private static Dictionary<string, string> Logica(XElement componente)
    {
        List<XElement> routine = componente.Name.LocalName == "Routine"
            ? [componente]
            : componente.Descendants().Where(e => e.Name.LocalName == "Routine").ToList();
        var fuori = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in routine)
        {
            var merito = r.Descendants()
                .Where(e => (e.Name.LocalName == "Line" && e.Parent?.Name.LocalName == "STContent") ||
                            (e.Name.LocalName == "Text" && e.Parent?.Name.LocalName == "Rung"))
                .Select(e => e.Value.Replace("\r\n", "\n").TrimEnd()).ToList();
            while (merito.Count > 0 && merito[^1].Length == 0)
            {
                merito.RemoveAt(merito.Count - 1);
            }

            fuori[(string?)r.Attribute("Name") ?? ""] = string.Join("\n", merito);
        }

        return fuori;
    }

    // Un XPath che l'SDK esporta in un file non vuoto: l'unità c'è.
    private static async Task<bool> EsportabileAsync(Aperto a, string xpath, CancellationToken ct)
    {
        string tmp = Path.Combine(Path.GetTempPath(), $"zalvoro-logix-{Guid.NewGuid():n}.L5X");
        try
        {
            await a.Sdk.ChiamaAsync("PartialExportToXmlFileAsync", ct, xpath, tmp);
            return File.Exists(tmp) && new FileInfo(tmp).Length > 0;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }

    private static async Task ControllaTagNuoviAsync(Aperto a, IReadOnlyList<XElement> tag, CancellationToken ct)
    {
        foreach (var programma in tag.GroupBy(t => (string?)t.Ancestors().FirstOrDefault(e => e.Name.LocalName == "Program")?.Attribute("Name") ?? ""))
        {
            string tmp = Path.Combine(Path.GetTempPath(), $"zalvoro-logix-tag-{Guid.NewGuid():n}.L5X");
            HashSet<string> esistenti;
            try
            {
                await a.Sdk.ChiamaAsync("PartialExportToXmlFileAsync", ct,
                    XPathLogix.TuttiITag(programma.Key), tmp);
                string? errore = null;
                var doc = XmlL5x.Carica(File.ReadAllText(tmp), out errore) ??
                          throw new InvalidOperationException("export dei tag illeggibile");
                esistenti = new HashSet<string>(
                    doc.Descendants().Where(e => e.Name.LocalName == "Tag").Select(e => (string?)e.Attribute("Name") ?? ""),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Il file porta tag nuovi ({string.Join(", ", programma.Select(t => (string?)t.Attribute("Name")))}) e non si riesce a leggere i tag " +
                    $"{(programma.Key.Length == 0 ? "di controllore" : "del programma " + programma.Key)} per sapere se ci sono gia' ({ex.GetBaseException().Message}). " +
                    "Senza saperlo non importo: un tag esistente tornerebbe al valore del file.");
            }
            finally
            {
                try { File.Delete(tmp); } catch { }
            }

            var gia = programma.Select(t => (string?)t.Attribute("Name") ?? "").Where(esistenti.Contains).ToList();
            if (gia.Count > 0)
            {
                throw new InvalidOperationException(
                    $"Il file porta come nuovi dei tag che esistono gia': {string.Join(", ", gia)}. Con la " +
                    "sovrascrittura tornerebbero al valore del file. Toglili dal file: la routine li usa anche " +
                    "senza portarli con se'.");
            }
        }
    }

    /// <summary>
    /// Salva la copia di lavoro aperta col Logix Designer SDK.
    /// </summary>
    public async Task<object> SalvaAsync(string progetto, string radiceCopie, CancellationToken ct)
    {
        var a = RichiediCopia(progetto, radiceCopie);
        await a.Sdk.ChiamaAsync("SaveAsync", ct);
        return new { salvato = true, folder = false, progetto = a.Percorso };
    }

    /// <summary>
    /// Copia in archivio il file di progetto aperto (.ACD) e ne dà il percorso, la dimensione e lo
    /// SHA-256. Le modifiche non ancora salvate nella copia archiviata non ci sono.
    /// </summary>
    public object Archivia(string progetto, string archivio)
    {
        var a = Richiedi(progetto);
        if (!Path.IsPathFullyQualified(archivio ?? ""))
        {
            throw new InvalidOperationException("La cartella dell'archivio deve essere un percorso completo.");
        }

        Directory.CreateDirectory(archivio);
        var (copia, byte_, sha) = Archivia(a, archivio);
        return new { copia, @byte = byte_, sha256 = sha, nota = NotaArchivio };
    }

    /// <summary>
    /// Copia il .ACD nella cartella con un nome che porta il momento della copia, senza sovrascrivere
    /// nulla, e ne legge la dimensione e lo SHA-256.
    /// </summary>
    private static (string copia, long lunghezza, string sha256) Archivia(Aperto a, string cartella)
    {
        string nome = $"{a.Nome}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.ACD"; // i millesimi tengono distinti due import nello stesso secondo
        string copia = Path.Combine(cartella, nome);
        try
        {
            File.Copy(a.Percorso, copia, overwrite: false);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"L'archivio del progetto non e' riuscito ({ex.Message}): non si prosegue.");
        }

        using var s = File.OpenRead(copia);
        return (copia, s.Length, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)).ToLowerInvariant());
    }
}
