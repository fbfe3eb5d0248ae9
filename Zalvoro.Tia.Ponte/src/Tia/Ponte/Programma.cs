/*
 * Runs a local command bridge to TIA Portal Openness. It reads one JSON command per line from
 * standard input, holding id, cmd and arg, and answers each on one line of standard output before
 * reading the next. Esegui routes each command to a handler here or to helper types, and a failure
 * in any command becomes an error reply instead of ending the loop. Two pieces of state last for
 * the whole process: _api, loaded once for a single TIA version by avvia, and _collegati, the
 * connected sessions by project key. Most commands need both, through Pronta and Richiedi. When
 * input ends, the connections go through a final checkpoint and close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;

namespace Zalvoro.V2.Tia.Ponte;

/// <summary>
/// Ponte locale verso TIA Portal Openness.
/// Incapsula l'accesso nativo in comandi JSON letti da standard input.
/// La versione di TIA è dichiarata dal processo chiamante prima di operare
/// e la DLL viene caricata a quella versione.
/// </summary>
internal static class Programma
{
    /// <summary>
    /// Used both to parse each input line and to write each reply. Text beyond the 64 MiB limit
    /// makes the serializer throw, and inside the loop that becomes an error reply.
    /// </summary>
    private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
        new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

    /// <summary>
    /// Null until a successful avvia. Once set it is never replaced, which is why Avvia refuses a
    /// second version.
    /// </summary>
    private static Api _api;

    /// <summary>
    /// Commands are read and handled one at a time on this single-threaded-apartment thread, so a
    /// second command waits until the first has replied.
    /// </summary>
    [STAThread]
    private static int Main(string[] argomenti)
    {
        // No byte order mark on output, so the first reply line starts directly with its JSON.
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = Encoding.UTF8;

        // With --versioni, the process only prints each installation as version, tab, folder and
        // exits with 0 without reading standard input.
        if (argomenti.Length > 0 && argomenti[0] == "--versioni")
        {
            foreach (var v in Installazioni.Trova())
                Console.WriteLine(v.Versione + "\t" + v.Cartella);
            return 0;
        }

        string riga;
        // ReadLine returns null when input closes, which ends the loop and leads to the final
        // checkpoint. Blank lines are skipped without a reply.
        while ((riga = Console.In.ReadLine()) != null)
        {
            if (riga.Trim().Length == 0) continue;
            // Declared before the try so an error reply can echo the id. If the line fails to
            // parse, the reply carries a null id.
            object id = null;
            try
            {
                var c = Json.Deserialize<Dictionary<string, object>>(riga);
                // id, cmd and arg are all optional at this level. A missing id is echoed as null.
                c.TryGetValue("id", out id);
                object cmdRaw;
                c.TryGetValue("cmd", out cmdRaw);
                object argRaw;
                c.TryGetValue("arg", out argRaw);
                // A missing cmd becomes an empty string, which falls to the default case as an
                // unknown command.
                var cmd = Convert.ToString(cmdRaw, CultureInfo.InvariantCulture);
                // An arg that is absent or not a JSON object becomes an empty dictionary. Each
                // handler then reports its first required argument as missing.
                var arg = argRaw as Dictionary<string, object> ?? new Dictionary<string, object>();
                var dato = Esegui(cmd, arg);
                Rispondi(new Dictionary<string, object>
                {
                    { "id", id }, { "ok", true }, { "dato", dato },
                });
            }
            catch (Exception ex)
            {
                // The failure reply carries the explained message and the short type name of the
                // outermost exception. It also lists the currently owned sessions, so the caller
                // sees what remains owned after an error.
                Rispondi(new Dictionary<string, object>
                {
                    { "id", id }, { "ok", false }, { "errore", Spiega(ex) },
                    { "tipo", ex.GetType().Name },
                    { "possedute", ProjectEngineering.Possedute(_collegati) },
                });
            }
        }

        // Runs only after input has closed. If the checkpoint fails, its explanation goes to
        // standard error and the exit code is 1; otherwise it is 0.
        try
        {
            ProjectEngineering.CheckpointEChiusura(_api, _collegati);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(Spiega(ex));
            return 1;
        }
        return 0;
    }

    private static void Rispondi(Dictionary<string, object> r)
    {
        // Each reply is one serialized line flushed at once, so the caller can read it before the
        // next command is taken.
        Console.Out.WriteLine(Json.Serialize(r));
        Console.Out.Flush();
    }

    /// <summary>
    /// Il messaggio dell'eccezione, con una spiegazione aggiunta quando
    /// Openness rifiuta l'accesso o TIA non riconosce il programma.
    /// </summary>
    private static string Spiega(Exception ex)
    {
        // InvalidOperationException messages, including the bridge's own, are kept as they are.
        // Any other exception is replaced by its innermost one, which removes wrappers such as a
        // TargetInvocationException. The type test always looks at the innermost exception, so an
        // access error wrapped in an InvalidOperationException still gets the hint.
        var baseEx = ex as InvalidOperationException ?? ex.GetBaseException();
        var riga = baseEx.Message;
        var tipo = (ex.GetBaseException().GetType().FullName ?? "");
        if (tipo.Contains("UnauthorizedAccess")
            || riga.IndexOf("access is denied", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return riga + " — Openness rifiuta l'accesso. Verifica che l'utente Windows "
                + "sia membro del gruppo locale «Siemens TIA Openness» (serve un logout e "
                + "un nuovo accesso dopo averlo aggiunto).";
        }
        // Tested only after the access case, so a message that matches both gets only the access
        // hint.
        if (riga.IndexOf("firewall", StringComparison.OrdinalIgnoreCase) >= 0
            || riga.IndexOf("whitelist", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return riga + " — TIA Portal non riconosce questo programma. Alla prima "
                + "connessione TIA chiede conferma in una finestra sua: rispondi "
                + "«Yes to all» su quella finestra e riprova.";
        }
        return riga;
    }

    private static object Esegui(string comando, Dictionary<string, object> a)
    {
        // Each case returns the object sent back as dato, and any exception reaches the loop's
        // error reply. Most cases resolve the connection with Richiedi, which first checks that
        // Openness is loaded.
        switch (comando)
        {
            // Needs no loaded Openness, so the caller can list the installed versions before
            // choosing one for avvia.
            case "versioni":
                return new
                {
                    versioni = Installazioni.Trova().Select(v => new { versione = v.Versione, cartella = v.Cartella }).ToArray(),
                };

            case "avvia":
                return Avvia(Str(a, "versione"));

            case "sessioni":
                // Needs a loaded Openness but no connection.
                return new { sessioni = Sessioni() };

            case "collega":
                // pid is required and must convert to an integer. The connection is stored under
                // the caller's project key.
                return Collega(Str(a, "progetto"), Intero(a, "pid"), Str(a, "percorso"));

            case "scollega":
                // Reports scollegato even when the key had no connection, because Scollega then
                // returns without doing anything.
                Scollega(Str(a, "progetto"));
                return new { scollegato = true };

            case "esplora":
            {
                var c = Richiedi(Str(a, "progetto"));
                // Compares the project's current Path with the path recorded at connection time.
                // If the project was closed or swapped inside TIA since then, the command stops
                // here instead of reading another project.
                if (!StessoFile(Api.Testo(c.Progetto, "Path"), c.Percorso))
                    throw new InvalidOperationException("Progetto cambiato: ricollega PID e percorso attuali.");
                // The explorer is created once per connection and reused; prepara_copia clears it
                // when the connection moves to a copy. Its callback asks Pronta for the loaded Api
                // on each call.
                if (c.Esploratore == null)
                    c.Esploratore = new Esploratore(c.Progetto, (obj, nome) => Pronta().Servizio(obj, nome));
                // riferimento, azione and nome have defaults, but inizio and quanti go through
                // Intero and so are required.
                return c.Esploratore.Leggi(
                    Str(a, "riferimento", "progetto"),
                    Str(a, "azione", "descrivi"),
                    Str(a, "nome", ""),
                    Intero(a, "inizio"),
                    Intero(a, "quanti"));
            }

            case "blocchi":
                // An empty dispositivo means the project's only CPU. With several CPUs, CpuScelta
                // demands one.
                return new { blocchi = Blocchi(Richiedi(Str(a, "progetto")), Str(a, "dispositivo", "")) };

            case "variabili":
                // An empty tabella returns every tag table of the chosen CPU.
                return new { tabelle = Variabili(Richiedi(Str(a, "progetto")), Str(a, "dispositivo", ""), Str(a, "tabella", "")) };

            case "hardware":
            {
                var c = Richiedi(Str(a, "progetto"));
                // Same path check as in esplora, run before the hardware reader.
                if (!StessoFile(Api.Testo(c.Progetto, "Path"), c.Percorso))
                    throw new InvalidOperationException(
                        "Percorso TIA cambiato: rileggi le sessioni e ricollega il progetto corrente.");
                return Hardware.Leggi(c.Progetto, Str(a, "elemento", ""),
                                      Intero(a, "inizio"), Intero(a, "quanti"));
            }

            case "esporta":
                return Esporta(
                    Richiedi(Str(a, "progetto")),
                    Str(a, "blocco"),
                    Str(a, "destinazione"),
                    Str(a, "dispositivo", ""));

            case "compila":
                // soloErrori is optional and counts as false when absent.
                return Compila(Richiedi(Str(a, "progetto")),
                               Booleano(a, "soloErrori"), Str(a, "dispositivo", ""));

            case "possedute":
                return ProjectEngineering.Possedute(_collegati);
            case "salva":
                // The write commands evaluate Pronta before Richiedi, so an unloaded Openness is
                // reported before an unknown project key. The work itself happens in Scrittura,
                // TagsScrittura, Hmi, ProjectEngineering and the other helpers.
                return Scrittura.Salva(Pronta(), Richiedi(Str(a, "progetto")),
                    Str(a, "radiceCopie"));
            case "pianifica_db":
                return Scrittura.PianificaDb(Pronta(), Richiedi(Str(a, "progetto")),
                    Str(a, "blocco"), Str(a, "modificheJson"), Str(a, "cartella"),
                    Str(a, "radiceCopie"), Str(a, "dispositivo", ""));
            case "importa":
                return Scrittura.Importa(Pronta(), Richiedi(Str(a, "progetto")),
                    Str(a, "sorgente"), Str(a, "blocco"), Str(a, "radiceCopie"),
                    Str(a, "archivio"), Str(a, "dispositivo", ""), Str(a, "piano", ""));
            case "archivia":
                return Scrittura.ArchivioFinale(Pronta(), Richiedi(Str(a, "progetto")),
                    Str(a, "radiceCopie"), Str(a, "cartella"), Str(a, "nome"));

            case "crea_progetto":
                // No Richiedi call is made here, so the key need not be connected yet. The helper
                // receives the whole connection dictionary and the raw key.
                return ProjectEngineering.Crea(Pronta(), _collegati, Str(a, "progetto"),
                    Str(a, "nome"), Str(a, "operazione"), Str(a, "radiceGestita"), Str(a, "prove"));
            case "hmi_prontezza":
                return Hmi.Prontezza(Pronta(), Richiedi(Str(a, "progetto")), Str(a, "dispositivo"));
            case "pianifica_tag":
                return TagsScrittura.Pianifica(Pronta(), Richiedi(Str(a, "progetto")),
                    Str(a, "dispositivo", ""), Str(a, "modificheJson"), Str(a, "cartella"),
                    Str(a, "radiceCopie"));
            case "dichiarazioni":
                // Only parses the given source text; no Openness or connection is involved.
                return new
                {
                    dichiarazioni = Sorgente.Leggi(Str(a, "sorgente"))
                        .Select(x => new { tipo = x.Tipo, nome = x.Nome, riga = x.Riga })
                        .ToArray(),
                };
            case "prepara_copia":
            {
                var c = Richiedi(Str(a, "progetto"));
                var origine = Api.Testo(c.Progetto, "Path");
                // The copy is refused if the connected project is no longer at the recorded path.
                if (!StessoFile(origine, c.Percorso))
                    throw new InvalidOperationException(
                        "Progetto cambiato: rileggi le sessioni e ricollega prima di creare la copia.");
                // Copie.Destinazione chooses the folder under the managed root, and its parent
                // folder is created before SaveAs.
                var destinazione = Copie.Destinazione(origine, Str(a, "radiceGestita"));
                Directory.CreateDirectory(Path.GetDirectoryName(destinazione));
                using (new Finestre(Pronta(), c.Portale))
                {
                    Api.Chiama(c.Progetto, "SaveAs", new DirectoryInfo(destinazione));
                }
                // As in Collega, the portal's first project is taken as the open one. The copy
                // counts as done only when that project's path lies inside the destination folder
                // and the file exists.
                var nuovo = Api.Elenco(Api.Prop(c.Portale, "Projects")).FirstOrDefault();
                var nuovoPercorso = nuovo == null ? "" : Api.Testo(nuovo, "Path");
                if (!nuovoPercorso.StartsWith(destinazione + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(nuovoPercorso))
                    throw new InvalidOperationException(
                        "SaveAs non verificato. Percorso attuale: " + nuovoPercorso
                        + ". Rileggi le sessioni prima di proseguire.");
                // The connection keeps its key, PID, portal and ownership but now points at the
                // copy. The cached explorer is dropped because it was built on the old project
                // object.
                c.Progetto = nuovo;
                c.Percorso = nuovoPercorso;
                c.Nome = Api.Testo(nuovo, "Name");
                c.Esploratore = null;
                return new
                {
                    pid = c.Pid,
                    nome = c.Nome,
                    origine,
                    percorso = nuovoPercorso,
                    nota = "Copia creata con SaveAs di TIA. La sessione aperta lavora ora nella nuova "
                        + "destinazione; nessun trasferimento PLC.",
                };
            }
            case "catalogo_hardware":
                return ProjectEngineering.Catalogo(Pronta(), Richiedi(Str(a, "progetto")),
                    Str(a, "filtro", ""), Str(a, "compatibileCon", ""),
                    Intero(a, "inizio"), Intero(a, "quanti"));
            case "stato_engineering":
                return ProjectEngineering.Stato(Pronta(), Richiedi(Str(a, "progetto")));
            case "aggiungi_dispositivo":
                // The project key is passed twice: resolved into a connection and as plain text.
                // inserisci_modulo does the same.
                return ProjectEngineering.AggiungiDispositivo(Pronta(), Richiedi(Str(a, "progetto")),
                    Str(a, "progetto"), Str(a, "typeIdentifier"), Str(a, "nome"), Str(a, "nomeElemento"),
                    Str(a, "improntaHardware"), Str(a, "operazione"), Str(a, "radiceCopie"), Str(a, "prove"));
            case "prepara_candidato_db":
                return Scrittura.PreparaCandidatoDb(Pronta(), Richiedi(Str(a, "progetto")),
                    Str(a, "sorgente"), Str(a, "blocco"), Str(a, "radiceCopie"),
                    Str(a, "archivio"), Str(a, "dispositivo", ""), Str(a, "piano"));
            case "inserisci_modulo":
                return ProjectEngineering.InserisciModulo(Pronta(), Richiedi(Str(a, "progetto")),
                    Str(a, "progetto"), Str(a, "padre"), Str(a, "typeIdentifier"), Str(a, "nome"),
                    Intero(a, "posizione"), Str(a, "improntaHardware"), Str(a, "operazione"),
                    Str(a, "radiceCopie"), Str(a, "prove"));
            case "compila_hardware":
                return HardwareCompila.Esegui(Pronta(), Richiedi(Str(a, "progetto")),
                    Str(a, "dispositivo"), Str(a, "radiceCopie"), Str(a, "prova"));
            case "dispositivi":
                // Lists every CPU that has PLC software. Cpus throws if two CPUs share an
                // identifier.
                return new
                {
                    dispositivi = Cpus(Richiedi(Str(a, "progetto")))
                        .Select(x => new { id = x.Id, nome = x.Nome, articolo = x.Articolo, firmware = x.Firmware })
                        .ToArray(),
                };
            case "hmi_esporta":
                return Hmi.Esporta(Pronta(), Richiedi(Str(a, "progetto")), Str(a, "dispositivo", ""),
                    Str(a, "tipo"), Str(a, "oggetto"), Str(a, "destinazione"));
            case "hmi_compila":
                return Hmi.Compila(Pronta(), Richiedi(Str(a, "progetto")), Str(a, "dispositivo", ""),
                    Str(a, "radiceCopie"), Str(a, "prova"));
            case "hmi_importa":
                return Hmi.Importa(Pronta(), Richiedi(Str(a, "progetto")), Str(a, "dispositivo", ""),
                    Str(a, "tipo"), Str(a, "oggetto"), Str(a, "sorgente"), Str(a, "improntaPrecedente", ""),
                    Str(a, "radiceCopie"), Str(a, "archivio"), Str(a, "operazione"));
            case "applica_tag":
                return TagsScrittura.Applica(Pronta(), Richiedi(Str(a, "progetto")), Str(a, "dispositivo", ""),
                    Str(a, "piano"), Str(a, "sha256Piano"), Str(a, "prove"), Str(a, "radiceCopie"));
            case "documentazione":
                // Searches inside the loaded installation folder, so it needs avvia but no
                // connection. inizio is required.
                return new
                {
                    versione = Pronta().Versione,
                    risultati = new Documentazione(Pronta().Cartella).Cerca(
                        Str(a, "cerca", ""), Str(a, "membro", ""), Intero(a, "inizio")),
                };
            case "hmi_inventario":
                return Hmi.Inventario(Pronta(), Richiedi(Str(a, "progetto")), Str(a, "dispositivo", ""),
                    Str(a, "ambito", "dispositivi"), Str(a, "tabella", ""),
                    Intero(a, "inizio"), Intero(a, "quanti"));
            case "adotta_candidato_db":
            {
                var progetto = Str(a, "progetto");
                var precedente = Richiedi(progetto);
                // If adoption itself throws, _collegati is left unchanged.
                var adottato = Scrittura.AdottaCandidatoDb(Pronta(), precedente,
                    Str(a, "manifest"), Str(a, "radiceCopie"), Str(a, "prove"));
                try
                {
                    // The previous portal is disposed whether or not it was owned.
                    var disposable = precedente.Portale as IDisposable;
                    if (disposable != null) disposable.Dispose();
                }
                catch (Exception ex)
                {
                    // If releasing the previous portal fails, the key is dropped entirely so no
                    // session counts as connected. The new candidate is released too when
                    // possible, and a single error carries both messages.
                    _collegati.Remove(progetto);
                    string anche = "";
                    try
                    {
                        var candidato = adottato.Portale as IDisposable;
                        if (candidato != null) candidato.Dispose();
                    }
                    catch (Exception ex2)
                    {
                        anche = " Anche la chiusura dell'istanza candidata PID " + adottato.Pid
                            + " non e' confermata: " + ex2.GetBaseException().Message;
                    }
                    throw new InvalidOperationException(
                        "Esito incerto di adozione: rilascio del collegamento precedente fallito. "
                        + "Nessuna sessione e' considerata collegata; rileggi tia_elenca_sessioni e "
                        + "ricollega il PID/percorso osservato. Il manifest e' consumato: non ripetere "
                        + "l'adozione. " + ex.GetBaseException().Message + anche, ex);
                }
                // Reached only when the previous portal was released. The adopted connection then
                // takes the same key.
                _collegati[progetto] = adottato;
                return new
                {
                    pid = adottato.Pid,
                    nome = adottato.Nome,
                    percorso = adottato.Percorso,
                    posseduto = true,
                    precedente = precedente.Percorso,
                    manifest = Str(a, "manifest"),
                    precedente_non_posseduto = !precedente.Posseduto,
                };
            }
            case "esporta_memoria_plcsim":
                return MemoriaPlcsim.Esporta(Pronta(), Richiedi(Str(a, "progetto")),
                    Str(a, "dispositivo"), Str(a, "cartella"), Str(a, "radiceCopie"));
            default:
                // The message names the command received, which is empty when cmd was missing.
                throw new InvalidOperationException("Comando sconosciuto: " + comando);
        }
    }

    // --- versioni e caricamento ---------------------------------------

    private static object Avvia(string versione)
    {
        // Installations are searched on every call. When none exist, that error comes before any
        // version comparison.
        var installate = Installazioni.Trova();
        if (installate.Count == 0)
            throw new InvalidOperationException(
                "Nessuna installazione di TIA Portal con Openness trovata su questa macchina.");
        // The requested version is normalized and compared ignoring case, so V17 matches an
        // installation listed as 17.0.
        var scelta = installate.FirstOrDefault(v =>
            string.Equals(v.Versione, Normalizza(versione), StringComparison.OrdinalIgnoreCase));
        if (scelta == null)
            throw new InvalidOperationException(
                "TIA " + versione + " non è installato qui. Versioni disponibili: "
                + string.Join(", ", installate.Select(v => v.Versione))
                + ". Aprire un progetto con la versione sbagliata lo converte, e "
                + "la conversione non si annulla: scegli quella giusta.");
        // Asking again for the loaded version changes nothing and returns caricata true; caricata
        // false means this call did the loading.
        if (_api != null && _api.Versione == scelta.Versione)
            return new { versione = _api.Versione, cartella = _api.Cartella, caricata = true };
        // A different version after one is loaded is refused, and only a restart of the process
        // allows it.
        if (_api != null)
            throw new InvalidOperationException(
                "Questo ponte ha già caricato Openness " + _api.Versione + ". "
                + "Una sola versione per processo: chiudi e riapri Zalvoro per cambiarla.");
        _api = new Api(scelta);
        return new { versione = _api.Versione, cartella = _api.Cartella, caricata = false };
    }

    /// <summary>
    /// Examples: " v18 " trims to v18, loses the V and becomes 18.0; "17.0" stays 17.0; "V17.0.1"
    /// gives 17.0.1. Blank input gives an empty string.
    /// </summary>
    private static string Normalizza(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return "";
        v = v.Trim();
        if (v.StartsWith("V", StringComparison.OrdinalIgnoreCase)) v = v.Substring(1);
        return v.IndexOf('.') < 0 ? v + ".0" : v;
    }

    private static Api Pronta()
    {
        // Every Openness-dependent path passes through here, so all of them fail with the same
        // message before avvia.
        if (_api == null)
            throw new InvalidOperationException(
                "Openness non ancora caricata: dichiara prima la versione di TIA.");
        return _api;
    }

    // --- sessioni e progetti ------------------------------------------

    /// <summary>Le istanze già aperte, con PID e percorso.</summary>
    private static object[] Sessioni()
    {
        // The TiaPortal type is looked up by name in the loaded Openness. Type.EmptyTypes selects
        // the parameterless GetProcesses overload, which is invoked as a static method with a null
        // target.
        var api = Pronta();
        var tiaPortal = api.Tipo("Siemens.Engineering.TiaPortal");
        // GetProcesses non prende argomenti.
        MethodInfo getProcesses = tiaPortal.GetMethod("GetProcesses", Type.EmptyTypes);
        if (getProcesses == null)
            throw new InvalidOperationException(
                "Openness " + api.Versione + " non espone TiaPortal.GetProcesses().");
        object processi = getProcesses.Invoke(null, null);

        var uscita = new List<object>();
        foreach (var p in Api.Elenco(processi))
        {
            string percorso = "";
            // ProjectPath is read inside a try. A process whose path cannot be read is still
            // listed, with an empty path.
            try
            {
                object per = Api.Prop(p, "ProjectPath");
                percorso = per == null ? "" : per.ToString();
            }
            catch (Exception) { /* nessun progetto aperto */ }
            // pid falls back to 0 when Id is null. AcquiredWriteAccess is passed on as text, empty
            // when null.
            uscita.Add(new
            {
                pid = Convert.ToInt32(Api.Prop(p, "Id") ?? 0),
                percorso,
                versione = Api.Testo(p, "Version"),
                modalita = Api.Testo(p, "Mode"),
                scrittura = Convert.ToString(Api.Prop(p, "AcquiredWriteAccess") ?? ""),
            });
        }
        return uscita.ToArray();
    }

    /// <summary>
    /// Percorso is the project path TIA reported at connection time, and several commands compare
    /// it with the live Path before acting. Collega leaves Posseduto false, and both Collega and
    /// Scollega treat owned connections more strictly.
    /// </summary>
    internal sealed class Collegamento
    {
        public int Pid;
        public string Percorso;
        public string Nome;
        public object Portale;
        public object Progetto;
        public Esploratore Esploratore;
        public bool Posseduto;  // istanza TIA di Zalvoro
    }

    /// <summary>
    /// One connection per caller-chosen project key, with keys compared case-sensitively. The
    /// dictionary is also handed to ProjectEngineering by crea_progetto, possedute, the error reply
    /// and the final checkpoint.
    /// </summary>
    private static readonly Dictionary<string, Collegamento> _collegati
        = new Dictionary<string, Collegamento>(StringComparer.Ordinal);

    private static object Collega(string progetto, int pid, string percorso)
    {
        var api = Pronta();
        Collegamento esistente;
        // An owned connection is never swapped here. The same PID and file return the existing
        // data; anything else is refused until the instance is saved and disconnected.
        if (_collegati.TryGetValue(progetto, out esistente) && esistente.Posseduto)
        {
            if (esistente.Pid == pid && StessoFile(esistente.Percorso, percorso))
                return new { pid, nome = esistente.Nome, percorso = esistente.Percorso, posseduto = true };
            throw new InvalidOperationException(
                "Prima di cambiare collegamento salva e scollega l'istanza candidata posseduta da Zalvoro. "
                + "Non viene abbandonata una sua istanza TIA.");
        }
        // Processes are listed again on every call, so a PID taken from an older session listing
        // must still exist.
        var processi = Api.Elenco(
            api.Tipo("Siemens.Engineering.TiaPortal").GetMethod("GetProcesses", Type.EmptyTypes)
                .Invoke(null, null)).ToList();
        var trovato = processi.FirstOrDefault(p =>
            Convert.ToInt32(Api.Prop(p, "Id") ?? 0) == pid);
        if (trovato == null)
            throw new InvalidOperationException(
                "Nessuna sessione TIA con PID " + pid + ". Aperte adesso: "
                + (processi.Count == 0 ? "nessuna" : string.Join(", ",
                   processi.Select(p => "PID " + Api.Prop(p, "Id")))) + ".");
        // An unreadable ProjectPath counts as no project. StessoFile then refuses it, because an
        // empty path never matches.
        string pPercorso = "";
        try
        {
            object pp = Api.Prop(trovato, "ProjectPath");
            pPercorso = pp == null ? "" : pp.ToString();
        }
        catch (Exception) { }
        if (!Programma.StessoFile(pPercorso, percorso))
            throw new InvalidOperationException(
                "Il PID " + pid + " ha aperto '" + (pPercorso.Length == 0 ? "nessun progetto" : pPercorso)
                + "', non '" + percorso + "'. Il collegamento è rifiutato: PID e progetto devono corrispondere.");

        // Attach returns the portal object, and the project used is the first one in its Projects
        // collection.
        object portale = Api.Chiama(trovato, "Attach");
        var projects = Api.Prop(portale, "Projects");
        // Il progetto del PID: di norma è il primo della collezione.
        var progetti = Api.Elenco(projects);
        var corrente = progetti.FirstOrDefault();
        if (corrente == null)
            throw new InvalidOperationException("La sessione PID " + pid + " non ha nessun progetto aperto.");

        // The previous non-owned portal is released only after the new attach has worked, so a
        // failed Collega leaves the old connection usable. Errors during release are ignored.
        if (esistente != null)
        {
            var vecchio = esistente.Portale as IDisposable;
            if (vecchio != null) try { vecchio.Dispose(); }
                catch (Exception) { }  // TIA altrui: si stacca e basta
        }
        // Percorso stores the path TIA reported, not the caller's spelling of it. Posseduto stays
        // false.
        _collegati[progetto] = new Collegamento
        {
            Pid = pid,
            Percorso = pPercorso,
            Nome = Api.Testo(corrente, "Name"),
            Portale = portale,
            Progetto = corrente,
        };
        return new { pid, nome = Api.Testo(corrente, "Name"), percorso = pPercorso };
    }

    /// <summary>
    /// Example: C:\P\a.ap17 and c:\p\.\A.AP17 compare equal after GetFullPath and case folding.
    /// Relative paths resolve against the current directory, and a blank side always gives false.
    /// </summary>
    private static bool StessoFile(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            return string.Equals(
                System.IO.Path.GetFullPath(a),
                System.IO.Path.GetFullPath(b),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Percorso non risolvibile: si confronta il testo così com'è.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static void Scollega(string progetto)
    {
        Collegamento c;
        // An unknown key is a silent no-op.
        if (!_collegati.TryGetValue(progetto, out c)) return;
        if (c.Posseduto)
        {
            // Only an IsModified that is exactly false lets an owned instance close. True, null or
            // a non-bool value all refuse.
            object modificato = Api.Prop(c.Progetto, "IsModified");
            if (!(modificato is bool) || (bool)modificato)
                throw new InvalidOperationException(
                    "Il candidato adottato ha modifiche non salvate: usa tia_salva_progetto prima "
                    + "di scollegare e chiudere l'istanza di Zalvoro.");
        }
        if (c.Posseduto)
        {
            // The owned entry is removed only after Dispose succeeds. On failure it stays in
            // _collegati, and the error says the closing is unconfirmed.
            try
            {
                var disposable = c.Portale as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Chiusura dell'istanza TIA di Zalvoro PID " + c.Pid + " non confermata. "
                    + "Non dichiararla chiusa; rileggi le sessioni prima di proseguire. "
                    + ex.GetBaseException().Message, ex);
            }
            _collegati.Remove(progetto);
            return;
        }
        // For a connection that is not owned, the entry is removed first and release errors are
        // ignored, so the key is freed even if detaching fails.
        _collegati.Remove(progetto);
        var x = c.Portale as IDisposable;
        if (x != null) try { x.Dispose(); }
            catch (Exception) { }  // TIA altrui: si stacca e basta
    }

    private static Collegamento Richiedi(string progetto)
    {
        // Called only for its check, so an unloaded Openness is reported ahead of a missing
        // connection.
        Pronta();
        Collegamento c;
        if (!_collegati.TryGetValue(progetto, out c))
            throw new InvalidOperationException("Nessuna sessione TIA collegata per questo progetto.");
        return c;
    }

    // --- hardware: dove scrivere, e su quale macchina -------------------
    //
    // Un progetto ha normalmente UNA cpu, ma può averne due (una
    // applicazione di sicurezza, oppure un controllore duale). Fra le due
    // non si sceglie da soli: sono due impianti diversi per chi ci lavora
    // sopra, e compilare o scrivere "quella buona" al posto suo vuol dire
    // cambiare la cosa sbagliata. Perciò, come per il progetto, si nomina.
    //
    // L'identificativo è il nome del dispositivo nel progetto, normalizzato:
    // quello che il programmatore vede e battezza ("PLC_1"). Il numero di
    // ordinazione (TypeIdentifier) accompagna la CPU ma non la identifica.

    internal sealed class Cpu
    {
        public string Id;           // nome del dispositivo, normalizzato
        public string Nome;         // come l'ha battezzata il programmatore
        public string Articolo;     // numero di ordinazione
        public string Firmware;
        public object Software;     // SoftwareContainer.Software (PlcSoftware)
        public object Dispositivo;  // dispositivo che la contiene
        public object Elemento;     // DeviceItem che porta il software
    }

    /// <summary>Il software PLC della CPU scelta: la CPU va dichiarata quando il progetto ne ha più d'una.</summary>
    internal static object Software(Collegamento c, string idDispositivo = "")
        => CpuScelta(c, idDispositivo).Software;

    /// <summary>
    /// Example: with CPUs PLC_1 and PLC_2, an empty id fails and lists both, while "plc 1"
    /// normalizes to PLC_1 and is chosen. With a single CPU, an empty id picks it.
    /// </summary>
    internal static Cpu CpuScelta(Collegamento c, string idDispositivo)
    {
        var tutte = Cpus(c);
        if (tutte.Count == 0)
            throw new InvalidOperationException(
                "Nel progetto '" + c.Nome + "' non c'e' nessuna CPU con software PLC.");
        if (string.IsNullOrWhiteSpace(idDispositivo))
        {
            if (tutte.Count == 1) return tutte[0];
            throw new InvalidOperationException(
                "Il progetto '" + c.Nome + "' ha " + tutte.Count + " CPU: "
                + string.Join(", ", tutte.Select(x => "'" + x.Id + "' (" + x.Nome + ", " + x.Articolo + ")"))
                + ". Indica quale con id_dispositivo: due CPU sono due impianti diversi per chi ci "
                + "lavora sopra, e sceglierne una al posto tuo vorrebbe dire compilare o scrivere "
                + "sulla macchina sbagliata.");
        }
        var scelta = tutte.FirstOrDefault(x => string.Equals(x.Id, Normalizzato(idDispositivo), StringComparison.OrdinalIgnoreCase));
        if (scelta == null)
            throw new InvalidOperationException(
                "Nel progetto '" + c.Nome + "' non c'e' nessuna CPU con id '" + idDispositivo
                + "'. Ci sono: " + string.Join(", ", tutte.Select(x => "'" + x.Id + "'")) + ".");
        return scelta;
    }

    /// <summary>Id confrontabile: lettere e cifre in maiuscolo, ogni altro carattere diventa '_'.</summary>
    internal static string Normalizzato(string nome)
    {
        // Example: " Plc-1.A " trims to Plc-1.A and becomes PLC_1_A. Different names can meet,
        // such as PLC 1 and PLC-1, and Cpus then reports them as duplicates. Letters outside ASCII
        // also count as letters.
        if (string.IsNullOrWhiteSpace(nome)) return "";
        var sb = new StringBuilder(nome.Length);
        string s = nome.Trim();
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            sb.Append(char.IsLetterOrDigit(ch) ? char.ToUpperInvariant(ch) : '_');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Every device item at every depth is tried. An item is skipped when its SoftwareContainer
    /// lookup throws or returns null, or when its software's type is not named PlcSoftware.
    /// </summary>
    internal static List<Cpu> Cpus(Collegamento c)
    {
        var api = Pronta();
        var uscita = new List<Cpu>();
        foreach (var dispositivo in Dispositivi(c.Progetto))
        {
            foreach (var elemento in ElementiDi(dispositivo))
            {
                object cont;
                try { cont = api.Servizio(elemento, "Siemens.Engineering.HW.Features.SoftwareContainer"); }
                catch (Exception) { continue; }
                if (cont == null) continue;
                object sw = Api.Prop(cont, "Software");
                if (!(sw != null && sw.GetType().Name.Equals("PlcSoftware", StringComparison.Ordinal))) continue;
                // The id comes from the device name, not from the item, so a device holding two
                // PLC software items also produces a duplicate.
                var nome = Api.Testo(dispositivo, "Name");
                uscita.Add(new Cpu {
                    Id = Normalizzato(nome), Nome = nome,
                    Articolo = Api.Testo(elemento, "TypeIdentifier"),
                    Firmware = Api.Testo(elemento, "FirmwareVersion"),
                    Software = sw, Dispositivo = dispositivo, Elemento = elemento });
            }
        }
        // Due CPU con lo stesso nome sono lo stesso errore del progetto, non
        // due CPU distinte: scegliere per nome sarebbe un azzardo.
        var doppie = uscita.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        // Duplicates stop every command that lists or chooses a CPU in this project, not only the
        // ambiguous ones.
        if (doppie.Count > 0)
            throw new InvalidOperationException(
                "Nel progetto '" + c.Nome + "' due CPU hanno lo stesso identificativo ("
                + string.Join(", ", doppie) + "). Rinominale in TIA: cosi' non e' possibile indicarne una.");
        return uscita;
    }

    /// <summary>
    /// Ogni dispositivo del progetto: quelli nudi e quelli raccolti in
    /// gruppi (anche annidati).
    /// Ricorsivo perche' un gruppo può contenere gruppi.
    /// </summary>
    private static IEnumerable<object> Dispositivi(object progetto)
    {
        // Lazy: devices are read from Openness as the caller iterates. The order is the
        // project-level Devices, then each group depth first, then the UngroupedDevicesGroup.
        foreach (var d in Api.Elenco(Api.Prop(progetto, "Devices"))) yield return d;
        foreach (var g in Api.Elenco(Api.Prop(progetto, "DeviceGroups")))
            foreach (var d in DispositiviDelGruppo(g)) yield return d;
        // Il gruppo dei dispositivi senza gruppo.
        var sg = Api.Prop(progetto, "UngroupedDevicesGroup");
        if (sg != null)
            foreach (var d in Api.Elenco(Api.Prop(sg, "Devices"))) yield return d;
    }

    private static IEnumerable<object> DispositiviDelGruppo(object gruppo)
    {
        foreach (var d in Api.Elenco(Api.Prop(gruppo, "Devices"))) yield return d;
        foreach (var g in Api.Elenco(Api.Prop(gruppo, "Groups")))
            foreach (var d in DispositiviDelGruppo(g)) yield return d;
    }

    /// <summary>
    /// I DeviceItem di un dispositivo, a ogni livello
    /// (dispositivo → rack → scheda → sotto-rack).
    /// </summary>
    private static IEnumerable<object> ElementiDi(object dispositivo)
    {
        // Depth-first pre-order: each item comes before its children, so a rack is followed by its
        // first card and that card's items before the next card.
        foreach (var e in Api.Elenco(Api.Prop(dispositivo, "DeviceItems")))
        {
            yield return e;
            foreach (var figlio in ElementiDi(e)) yield return figlio;
        }
    }

    private static object[] Blocchi(Collegamento c, string dispositivo)
    {
        // The chosen CPU's BlockGroup is walked recursively, and each block's gruppo is the chain
        // of group names joined by /.
        var gruppo = Api.Prop(Software(c, dispositivo), "BlockGroup");
        var uscita = new List<object>();
        RaccogliBlocchi(gruppo, "", uscita);
        return uscita.ToArray();
    }

    /// <summary>
    /// Le tabelle delle variabili della CPU: nome, gruppo, e per ogni
    /// variabile tipo, indirizzo (`%MW0`, ecc.) e commento.
    /// </summary>
    private static object[] Variabili(Collegamento c, string dispositivo, string tabella)
    {
        var gruppo = Api.Prop(Software(c, dispositivo), "TagTableGroup");
        // A null TagTableGroup is reported as unsupported rather than returned as an empty list.
        if (gruppo == null)
            throw new InvalidOperationException(
                "Questa versione di Openness non espone le tabelle delle variabili di questa CPU "
                + "(TagTableGroup assente). Le variabili vanno lette in TIA.");
        var uscita = new List<object>();
        RaccogliVariabili(gruppo, "", tabella, uscita);
        return uscita.ToArray();
    }

    private static void RaccogliVariabili(object gruppo, string percorso, string soloTabella, List<object> fuori)
    {
        if (gruppo == null) return;
        foreach (var tt in Api.Elenco(Api.Prop(gruppo, "TagTables")))
        {
            var nomeTabella = Api.Testo(tt, "Name");
            // Matching ignores case, and an empty filter keeps every table. Subgroups are searched
            // even with a filter, so tables with the same name in different groups all appear,
            // each with its own group path.
            if (soloTabella.Length == 0
                || string.Equals(nomeTabella, soloTabella, StringComparison.OrdinalIgnoreCase))
            {
                var tags = new List<object>();
                foreach (var t in Api.Elenco(Api.Prop(tt, "Tags")))
                {
                    // `LogicalAddress` ("%MW20"); `LogAddress` se il primo è vuoto.
                    string indirizzo = Api.Testo(t, "LogicalAddress");
                    if (string.IsNullOrEmpty(indirizzo)) indirizzo = Api.Testo(t, "LogAddress");
                    tags.Add(new
                    {
                        nome      = Api.Testo(t, "Name"),
                        tipo      = Api.Testo(t, "DataTypeName"),
                        indirizzo = indirizzo,
                        commento  = Testo(Api.Prop(t, "Comment")),
                    });
                }
                fuori.Add(new
                {
                    tabella = nomeTabella,
                    gruppo  = percorso,
                    numero  = tags.Count,
                    tag     = tags.ToArray(),
                });
            }
        }
        // Example: table T in subgroup B of group A is reported with gruppo A/B, while top-level
        // tables have an empty gruppo.
        foreach (var sub in Api.Elenco(Api.Prop(gruppo, "Groups")))
        {
            var nome = Api.Testo(sub, "Name");
            RaccogliVariabili(sub, percorso.Length == 0 ? nome : percorso + "/" + nome,
                              soloTabella, fuori);
        }
    }

    /// <summary>
    /// Il commento è `MultilingualText`: ha una collezione `Items` con
    /// righe `{Text, Language}`, non una `Text` diretta. Si prende il
    /// primo testo non vuoto.
    /// </summary>
    private static string Testo(object multilingue)
    {
        // A plain string is returned as it is. A null comment, or one whose items all have empty
        // text, gives an empty string.
        if (multilingue == null) return "";
        var s = multilingue as string;
        if (s != null) return s;
        var items = Api.Elenco(Api.Prop(multilingue, "Items"));
        foreach (var it in items)
        {
            var t = Api.Testo(it, "Text");
            if (t.Length > 0) return t;
        }
        return "";
    }

    private static void RaccogliBlocchi(object gruppo, string percorso, List<object> fuori)
    {
        if (gruppo == null) return;
        foreach (var b in Api.Elenco(Api.Prop(gruppo, "Blocks")))
        {
            // numero stays 0 when Number is missing or cannot be converted, so a 0 does not tell
            // which case occurred.
            int numero = 0;
            try { numero = Convert.ToInt32(Api.Prop(b, "Number") ?? 0); } catch (Exception) { }
            fuori.Add(new
            {
                nome = Api.Testo(b, "Name"),
                tipo = TipoBlocco(b),
                gruppo = percorso,
                numero = numero,
                linguaggio = Api.Testo(b, "ProgrammingLanguage"),
                // Con questi due campi si distingue un blocco intatto
                // da uno incoerente o protetto.
                coerente = Convert.ToString(Api.Prop(b, "IsConsistent") ?? ""),
                protetto_knowhow = Convert.ToString(Api.Prop(b, "IsKnowHowProtected") ?? ""),
                // Nome del tipo (FB/FC/DB) di cui e' un'istanza.
                forma = Api.Testo(b, "InstanceOfName"),
            });
        }
        foreach (var sub in Api.Elenco(Api.Prop(gruppo, "Groups")))
        {
            var nome = Api.Testo(sub, "Name");
            RaccogliBlocchi(sub, percorso.Length == 0 ? nome : percorso + "/" + nome, fuori);
        }
    }

    /// <summary>
    /// The tests run in this order, so a type name starting with FB is reported as FB even if it
    /// contains DataBlock. A name that matches no rule is returned unchanged.
    /// </summary>
    private static string TipoBlocco(object b)
    {
        // Dal nome del tipo .NET del blocco.
        var nome = b.GetType().Name;
        if (nome.StartsWith("OB", StringComparison.Ordinal)) return "OB";
        if (nome.StartsWith("FB", StringComparison.Ordinal)) return "FB";
        if (nome.StartsWith("FC", StringComparison.Ordinal)) return "FC";
        if (nome.IndexOf("DataBlock", StringComparison.Ordinal) >= 0
            || nome.StartsWith("DB", StringComparison.Ordinal)) return "DB";
        return nome;
    }

    /// <summary>
    /// Esporta un blocco come XML con `ExportOptions.None`.
    /// Un blocco incoerente viene rifiutato prima dell'esportazione.
    /// </summary>
    private static object Esporta(Collegamento c, string nomeBlocco, string destinazione, string dispositivo)
    {
        var api = Pronta();
        var sw = Software(c, dispositivo);
        // CercaBlocco searches every group, ignoring case, and returns the first match.
        var blocco = CercaBlocco(Api.Prop(sw, "BlockGroup"), nomeBlocco);
        if (blocco == null)
            throw new InvalidOperationException(
                "Blocco '" + nomeBlocco + "' non presente nel progetto collegato.");

        // Un blocco incoerente produrrebbe un file che non funziona
        // all'import. Si rifiuta qui, con il motivo.
        var coerente = Api.Prop(blocco, "IsConsistent");
        // Only an IsConsistent that is exactly false refuses the export; a missing or non-bool
        // value lets it go on.
        if (coerente is bool && !(bool)coerente)
            throw new InvalidOperationException(
                "Il blocco '" + nomeBlocco + "' non è coerente: TIA rifiuta di esportarlo "
                + "finché non viene compilato. Compila prima.");

        // The target folder is created if absent, and an existing file is deleted before the
        // export.
        Directory.CreateDirectory(Path.GetDirectoryName(destinazione));
        // TIA non sovrascrive: un file già presente si elimina.
        if (File.Exists(destinazione)) File.Delete(destinazione);

        var faOpzioni = api.Tipo("Siemens.Engineering.ExportOptions");
        // ExportOptions belongs to the loaded Openness assembly, so its value is parsed by name at
        // run time.
        var opzioni = Enum.Parse(faOpzioni, "None");
        Api.Chiama(blocco, "Export", new FileInfo(destinazione), opzioni);

        // dimensione is the size in bytes of the file just written.
        return new
        {
            nome = Api.Testo(blocco, "Name"),
            linguaggio = Api.Testo(blocco, "ProgrammingLanguage"),
            dimensione = new FileInfo(destinazione).Length,
        };
    }

    /// <summary>
    /// Depth first: a group's own blocks are checked before its subgroups, so when names repeat,
    /// the first one in that order is returned. Returns null when nothing matches.
    /// </summary>
    internal static object CercaBlocco(object gruppo, string nome)
    {
        if (gruppo == null) return null;
        foreach (var b in Api.Elenco(Api.Prop(gruppo, "Blocks")))
            if (string.Equals(Api.Testo(b, "Name"), nome, StringComparison.OrdinalIgnoreCase))
                return b;
        foreach (var g in Api.Elenco(Api.Prop(gruppo, "Groups")))
        {
            var trovato = CercaBlocco(g, nome);
            if (trovato != null) return trovato;
        }
        return null;
    }

    /// <summary>
    /// Compila il software del dispositivo (`ICompilable.Compile`)
    /// e restituisce errori e avvisi con il percorso dell'oggetto.
    /// </summary>
    private static object Compila(Collegamento c, bool soloErrori, string dispositivo)
    {
        var api = Pronta();
        var sw = Software(c, dispositivo);
        // The compile service is looked up on the chosen CPU's software; null means this Openness
        // does not offer it.
        var compilabile = api.Servizio(sw, "Siemens.Engineering.Compiler.ICompilable");
        if (compilabile == null)
            throw new InvalidOperationException(
                "Openness " + api.Versione + " non offre la compilazione per questo software.");

        object risultato = Api.Chiama(compilabile, "Compile");
        var messaggi = new List<Messaggio>();
        RaccogliMessaggi(Api.Prop(risultato, "Messages"), messaggi);
        // soloErrori keeps weights 0 and 1, errors and warnings. The stable sort puts errors first
        // and keeps TIA's order within each weight. Example: 10 errors, 40 warnings and 200 infos
        // give 50 messages and informativi_omessi 200 with soloErrori. Without it, all 250 are
        // visible, the first 200 are sent and troncati is true.
        var visibili = messaggi
            .Where(m => !soloErrori || Peso(m.Stato) <= 1)
            .OrderBy(m => Peso(m.Stato)).ToList();

        // errori and avvisi are TIA's own counts, while totale counts only the collected messages
        // that have a description.
        return new
        {
            stato = Api.Testo(risultato, "State"),
            errori = Convert.ToInt32(Api.Prop(risultato, "ErrorCount") ?? 0),
            avvisi = Convert.ToInt32(Api.Prop(risultato, "WarningCount") ?? 0),
            messaggi = visibili.Take(200)
                .Select(m => new { stato = m.Stato, dove = m.Dove, testo = m.Testo })
                .ToArray(),
            totale = messaggi.Count,
            troncati = visibili.Count > 200,
            informativi_omessi = soloErrori ? messaggi.Count - visibili.Count : 0,
        };
    }

    /// <summary>
    /// Example: Error gives 0, Warning 1 and Info 2, matched as substrings ignoring case. Null or
    /// any other state gives 3.
    /// </summary>
    private static int Peso(string stato)
    {
        if (stato == null) return 3;
        var s = stato.ToLowerInvariant();
        if (s.Contains("error")) return 0;
        if (s.Contains("warning")) return 1;
        if (s.Contains("info")) return 2;
        return 3;
    }

    private sealed class Messaggio
    {
        public string Stato;
        public string Dove;
        public string Testo;
    }

    /// <summary>
    /// A message with an empty description is not added, but its nested messages are still visited,
    /// so a parent without text still yields its children.
    /// </summary>
    private static void RaccogliMessaggi(object composizione, List<Messaggio> fuori)
    {
        foreach (var m in Api.Elenco(composizione))
        {
            var testo = Api.Testo(m, "Description");
            if (testo.Length > 0)
                fuori.Add(new Messaggio
                {
                    Stato = Api.Testo(m, "State"),
                    Dove  = Api.Testo(m, "Path"),
                    Testo = testo,
                });
            RaccogliMessaggi(Api.Prop(m, "Messages"), fuori);  // sorgenti annidate
        }
    }

    // --- argomenti ----------------------------------------------------

    private static string Str(Dictionary<string, object> a, string nome)
    {
        // Required form: a missing or null value throws with the argument's name. Numbers and
        // booleans become text with the invariant culture.
        object v;
        if (!a.TryGetValue(nome, out v) || v == null)
            throw new InvalidOperationException("Manca l'argomento '" + nome + "'.");
        return Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    private static string Str(Dictionary<string, object> a, string nome, string predefinito)
    {
        // Optional form: only a missing or null value takes the default. An empty string given by
        // the caller stays empty.
        object v;
        return a.TryGetValue(nome, out v) && v != null
            ? Convert.ToString(v, CultureInfo.InvariantCulture) : predefinito;
    }

    /// <summary>
    /// Always required: a missing value throws from Str, and text that is not an integer, such as
    /// "12.5", makes Convert throw. Example: 20 and "20" both give 20.
    /// </summary>
    private static int Intero(Dictionary<string, object> a, string nome)
    {
        return Convert.ToInt32(Str(a, nome), CultureInfo.InvariantCulture);
    }

    private static bool Booleano(Dictionary<string, object> a, string nome)
    {
        // Missing or null gives false, and a bool is used as it is. Any other value is true only
        // when its text is true in any case, so 1 or yes give false.
        object v;
        if (!a.TryGetValue(nome, out v) || v == null) return false;
        if (v is bool) return (bool)v;
        return string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), "true",
            StringComparison.OrdinalIgnoreCase);
    }
}
