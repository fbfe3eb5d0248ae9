using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Pacchetto;
using Zalvoro.V2.Scada;

namespace Zalvoro.V2.Local;

/// <summary>
/// Il progetto di partenza: la base di un impianto SCADA con gli ingredienti già
/// pronti — dispositivi, tag, pagine, comandi, parametri, allarmi, ricetta, storico,
/// tema e testi in tre lingue — su cui l'utente costruisce il resto. Non è un elenco
/// di esempi sparsi ma un progetto scheletro pronto all'uso: nome, logo e layout si
/// cambiano uno a uno.
/// </summary>
public static class ProgettoBaseScada
{
    /// <summary>
    /// L'identificativo del pacchetto come lo riconosce il catalogo, non il nome del
    /// progetto: sono due cose diverse, e la prossima volta che cambiamo nome non
    /// vogliamo perdere i progetti ancora in circolazione.
    /// </summary>
    public const string IdProgettoPacchetto = "base-scada";

    /// <summary>
    /// La porta su cui risponde il PLC simulato del pacchetto, sia per l'impianto sia
    /// per il bancone.
    /// </summary>
    public const int PortaPlcSimulato = 10102;

    /// <summary>
    /// La porta del dispositivo Modbus di esempio sul bancone.
    /// </summary>
    public const int PortaModbus = 502;

    public const string NomePlcSimulato = "PLC_Simulato";
    public const string NomeModbusEsempio = "Modbus_Esempio";

    /// <summary>
    /// Il nome del file: porta il numero di versione (`2.28.0` → `quaravia-base-scada-2.28.0.zip`).
    /// </summary>
    public static string NomeFile(string versione) => $"quaravia-base-scada-{versione}.zip";

    /// <summary>
    /// Le identità qui non possono usare `Guid.NewGuid()`: derivano dal progetto e da
    /// ciò che identificano, così la stessa base costruita due volte ha le stesse
    /// identità e non collide con sé stessa risolvendo le dipendenze.
    /// </summary>
    public static string Id(string projectId, string cosa) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{projectId}/{cosa}"))).Substring(0, 32).ToLowerInvariant();

    /// <summary>
    /// I testi del progetto — oggetti, allarmi, comandi, menù, ricette e ruoli — già
    /// tutti in tre lingue.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string it, string pl, string en)> Testi =
        new Dictionary<string, (string, string, string)>(StringComparer.Ordinal)
        {
            // Ai nomi degli oggetti.
            ["ogg.automatico"] = ("Impianto in automatico", "Instalacja w trybie automatycznym", "Plant in automatic"),
            ["ogg.pompa_1"] = ("Pompa 1", "Pompa 1", "Pump 1"),
            ["ogg.valvola_1"] = ("Valvola di scarico", "Zawór spustowy", "Drain valve"),
            ["ogg.livello"] = ("Livello serbatoio", "Poziom zbiornika", "Tank level"),
            ["ogg.temperatura"] = ("Temperatura", "Temperatura", "Temperature"),
            ["ogg.pressione"] = ("Pressione", "Ciśnienie", "Pressure"),
            ["ogg.passo"] = ("Passo del ciclo", "Krok cyklu", "Cycle step"),
            ["ogg.emergenza"] = ("Emergenza", "Zatrzymanie awaryjne", "Emergency stop"),
            ["ogg.livello_alto"] = ("Livello alto", "Wysoki poziom", "High level"),
            ["ogg.pompa_1_guasto"] = ("Guasto pompa 1", "Awaria pompy 1", "Pump 1 fault"),
            ["ogg.filtro"] = ("Filtro", "Filtr", "Filter"),
            // Ai testi degli allarmi: ciò che il navigatore mostra sulla loro riga.
            ["allarme.emergenza"] = ("Arresto di emergenza premuto", "Wciśnięty wyłącznik awaryjny", "Emergency stop pressed"),
            ["allarme.pompa_1_guasto"] = ("Pompa 1 in guasto", "Awaria pompy 1", "Pump 1 fault"),
            ["allarme.livello_alto"] = ("Livello alto nel serbatoio", "Wysoki poziom w zbiorniku", "High level in the tank"),
            ["allarme.temperatura_alta"] = ("Temperatura alta", "Wysoka temperatura", "High temperature"),
            ["allarme.filtro"] = ("Filtro da pulire", "Filtr do czyszczenia", "Filter needs cleaning"),
            // Al titolo della finestra di conferma di un comando.
            ["comando.pompa_1.conferma"] = ("Cambiare la marcia della pompa 1?", "Zmienić stan pracy pompy 1?", "Change the run state of pump 1?"),
            // Alle voci del menù.
            ["menu.panoramica"] = ("Panoramica", "Przegląd", "Overview"),
            ["menu.impianto"] = ("Impianto", "Instalacja", "Plant"),
            ["menu.allarmi"] = ("Allarmi", "Alarmy", "Alarms"),
            ["menu.comandi"] = ("Comandi", "Polecenia", "Commands"),
            ["menu.parametri"] = ("Parametri", "Parametry", "Parameters"),
            ["menu.ricette"] = ("Ricette", "Receptury", "Recipes"),
            ["menu.trend"] = ("Andamenti", "Trendy", "Trends"),
            ["menu.impostazioni"] = ("Impostazioni", "Ustawienia", "Settings"),
            // Alla ricetta e ai suoi campi.
            ["ricetta.produzione"] = ("Ricetta di produzione", "Receptura produkcyjna", "Production recipe"),
            ["ricetta.temperatura"] = ("Temperatura di lavoro", "Temperatura robocza", "Working temperature"),
            ["ricetta.livello"] = ("Livello di lavoro", "Poziom roboczy", "Working level"),
            ["ricetta.tempo_ciclo"] = ("Durata del ciclo", "Czas cyklu", "Cycle time"),
            ["ricetta.velocita_pompa"] = ("Velocità pompa", "Prędkość pompy", "Pump speed"),
            ["ricetta.prodotto_a"] = ("Prodotto A (esempio)", "Produkt A (przykład)", "Product A (example)"),
            ["ricetta.prodotto_b"] = ("Prodotto B (esempio)", "Produkt B (przykład)", "Product B (example)"),
            // Ai ruoli.
            ["ruolo.visualizzatore"] = ("Visualizzatore", "Obserwator", "Viewer"),
            ["ruolo.operatore"] = ("Operatore", "Operator", "Operator"),
            ["ruolo.manutentore"] = ("Manutentore", "Konserwator", "Maintainer"),
            ["ruolo.amministratore"] = ("Amministratore", "Administrator", "Administrator"),
        };

    /// <summary>
    /// La palette del supervisore: toni scuri, oro come colore centrale, verde e rosso
    /// per gli stati. Le voci non indicate restano vuote.
    /// </summary>
    public static ColoriTema ColoriJit => new(
        Fondo: "#181818",
        Fondo2: "#202020",
        Fondo3: "#2d2d2d",
        Bordo: "#303030",
        Testo: "#f3f3f3",
        Tenue: "#8e8e8e",
        Accento: "#bd9552",
        Tela: "#0d0d0d",
        SuAccento: "#141414",
        Verde: "#6cc48b",
        Rosso: "#e8705f");

    /// <summary>
    /// Il logo del progetto: il simbolo di Zalvoro, letto dalle risorse dell'assembly.
    /// </summary>
    public static byte[] LogoJit()
    {
        using var lettore = typeof(ProgettoBaseScada).Assembly.GetManifestResourceStream(RisorsaLogo)
            ?? throw new InvalidOperationException($"Il logo di Zalvoro non è nell'assembly ({RisorsaLogo}).");
        using var memoria = new MemoryStream();
        lettore.CopyTo(memoria);
        return memoria.ToArray();
    }

    /// <summary>Il tema «scuro» del progetto, con il logo di partenza.</summary>
    public static TemaScada TemaJit()
    {
        var (logo, errore) = Logo.Prepara(LogoJit());
        if (logo is null) throw new InvalidOperationException($"Il logo di Zalvoro non passa i controlli del tema: {errore}");
        return new TemaScada(1, "scuro", ColoriJit, logo);
    }

    /// <summary>
    /// Costruisce la base in un progetto SCADA. Richiede che il progetto sia vuoto
    /// (nessun dispositivo, nessuna pagina): una base passata sopra ciò che c'era
    /// vorrebbe dire scegliere per l'utente chi vince, e non è il suo compito.
    /// </summary>
    public static RiepilogoBaseScada Crea(
        ProgettoScadaStore modello, SinotticoStore sinottico, AutomazioneStore automazione,
        BaseScadaStore basi, Project progetto, DateTimeOffset quando)
    {
        var p = progetto.ProjectId;
        var rev = progetto.Revision;
        var a = new ContestoBase { p = p, modello = modello, sinottico = sinottico, automazione = automazione, rev = rev };

        var sporco = new List<string>();
        if (modello.Dispositivi(p).Count > 0) sporco.Add($"{modello.Dispositivi(p).Count} dispositivi");
        if (modello.Tag(p).Count > 0) sporco.Add($"{modello.Tag(p).Count} tag");
        if (sinottico.Pagine(p).Count > 0) sporco.Add($"{sinottico.Pagine(p).Count} pagine");
        if (automazione.Comandi(p).Count > 0) sporco.Add($"{automazione.Comandi(p).Count} comandi");
        if (automazione.Parametri(p).Count > 0) sporco.Add($"{automazione.Parametri(p).Count} parametri");
        if (automazione.Allarmi(p).Count > 0) sporco.Add($"{automazione.Allarmi(p).Count} allarmi");
        if (basi.Tema(p) is not null || basi.Navigazione(p) is not null
            || basi.Ricette(p).Count > 0 || basi.Storico(p) is not null)
            sporco.Add("una base dello SCADA");
        if (sporco.Count > 0)
            throw new InvalidOperationException(
                $"Il progetto non è vuoto ({string.Join(", ", sporco)}): la base SCADA si crea in un progetto nuovo. "
                + "Mescolarla con quello che c'è vorrebbe dire scegliere al posto tuo quale tag o quale pagina vince.");

        // ── Rete -------------------------------------------------------------
        var plc = a.plc = modello.AggiungiDispositivo(new Dispositivo(
            Id(p, "dispositivo/plc"), p, NomePlcSimulato, GenereDispositivo.Plc, "S7",
            "", "", NomePlcSimulato, rev, quando, null));
        // Il bancone e l'impianto puntano allo stesso processo: il progetto nasce con un
        // recapito per ambiente, quindi sa dove andare in entrambi i casi.
        modello.ImpostaRecapito(new Recapito(Id(p, "recapito/plc/impianto"), plc.DeviceId, Ambiente.Impianto,
            "127.0.0.1", PortaPlcSimulato, 0, 1, 500, 2000));
        modello.ImpostaRecapito(new Recapito(Id(p, "recapito/plc/banco"), plc.DeviceId, Ambiente.Banco,
            "127.0.0.1", PortaPlcSimulato, 0, 1, 500, 2000));
        var modbus = modello.AggiungiDispositivo(new Dispositivo(
            Id(p, "dispositivo/modbus"), p, NomeModbusEsempio, GenereDispositivo.Plc, "ModbusTcp",
            "", "", "", rev, quando, new Dictionary<string, string> { ["base"] = "1", ["ordine"] = "ABCD" }));
        modello.ImpostaRecapito(new Recapito(Id(p, "recapito/modbus/banco"), modbus.DeviceId, Ambiente.Banco,
            "127.0.0.1", PortaModbus, 0, 0, 1000, 5000, new Dictionary<string, string> { ["unitId"] = "1" }));

        // ── Tag --------------------------------------------------------------
        // Gli indirizzi sono simbolici (`DBn.DBX..`). Le misure arrivano già nella loro
        // unità: il livello del serbatoio in metri, non in volt.
        AccessoTag lettura = AccessoTag.Lettura;
        AccessoTag comandabile = AccessoTag.LetturaScrittura;
        var pompaMarcia = NuovoTag(ref a, plc, "Pompa_1_Marcia", "Bool", "DB1.DBX0.0", lettura, commento: "Contatto di marcia della pompa (feedback).");
        var pompaGuasto = NuovoTag(ref a, plc, "Pompa_1_Guasto", "Bool", "DB1.DBX0.1", lettura);
        var pompaCmd = NuovoTag(ref a, plc, "Pompa_1_Comando", "Bool", "DB1.DBX0.2", comandabile, commento: "Richiesta di marcia dal supervisore.");
        var valvolaAperta = NuovoTag(ref a, plc, "Valvola_1_Aperta", "Bool", "DB1.DBX0.3", lettura);
        var valvolaChiusa = NuovoTag(ref a, plc, "Valvola_1_Chiusa", "Bool", "DB1.DBX0.4", lettura);
        var allarmeLivello = NuovoTag(ref a, plc, "Allarme_Livello_Alto", "Bool", "DB1.DBX0.5", lettura);
        var allarmeTemperatura = NuovoTag(ref a, plc, "Allarme_Temperatura_Alta", "Bool", "DB1.DBX0.6", lettura);
        var emergenza = NuovoTag(ref a, plc, "Emergenza_Premuta", "Bool", "DB1.DBX0.7", lettura);
        var automatico = NuovoTag(ref a, plc, "Automatico_Attivo", "Bool", "DB1.DBX1.0", lettura);
        var filtro = NuovoTag(ref a, plc, "Filtro_Da_Pulire", "Bool", "DB1.DBX1.1", lettura);
        var livello = NuovoTag(ref a, plc, "Livello_Serbatoio", "Real", "DB1.DBD2", lettura, unita: "m", decimali: 2);
        var temperatura = NuovoTag(ref a, plc, "Temperatura", "Real", "DB1.DBD6", lettura, unita: "°C", decimali: 1);
        var pressione = NuovoTag(ref a, plc, "Pressione", "Real", "DB1.DBD10", lettura, unita: "bar", decimali: 2);
        var passo = NuovoTag(ref a, plc, "Passo_Ciclo", "Int", "DB1.DBW14", lettura);
        var spTemperatura = NuovoTag(ref a, plc, "Setpoint_Temperatura", "Real", "DB1.DBD16", comandabile, unita: "°C", decimali: 1);
        var spLivello = NuovoTag(ref a, plc, "Setpoint_Livello", "Real", "DB1.DBD20", comandabile, unita: "m", decimali: 2);
        var tempoCiclo = NuovoTag(ref a, plc, "Tempo_Ciclo", "Int", "DB1.DBW24", comandabile, unita: "s");
        var velocita = NuovoTag(ref a, plc, "Velocita_Pompa", "Int", "DB1.DBW26", comandabile, unita: "%");
        var sogliaLivello = NuovoTag(ref a, plc, "Soglia_Livello_Alto", "Real", "DB1.DBD28", comandabile, unita: "m", decimali: 2);
        var ritardo = NuovoTag(ref a, plc, "Ritardo_Allarme", "Int", "DB1.DBW32", comandabile, unita: "s");
        // Il Modbus ha tag di lettura e basta.
        NuovoTag(ref a, modbus, "Potenza_Attiva", "Int", "40001", lettura, unita: "kW",
            commento: "Esempio di lettura Modbus: il dispositivo è disattivato finché non ha un recapito d'impianto.");

        // ── Pagine -----------------------------------------------------------
        var quadro = sinottico.AggiungiPagina(new Pagina(Id(p, "pagina/panoramica"), p, "Panoramica", 1024, 600, "fixed", 0, rev, null));
        var impianto = sinottico.AggiungiPagina(new Pagina(Id(p, "pagina/impianto"), p, "Impianto", 1024, 600, "fixed", 1, rev, null));
        // La panoramica è il quadro: in alto lo stato della macchina, al centro le misure,
        // in basso gli allarmi. La pagina dell'impianto è una sintesi su due righe, con
        // lo stato dell'automatico in fondo.
        NuovoOggetto(ref a, quadro, "automatico", "spia_stato", 40, 40, 300, 130, "ogg.automatico", ("stato", automatico));
        NuovoOggetto(ref a, quadro, "pompa", "motore_onoff", 362, 40, 300, 130, "ogg.pompa_1", ("stato", pompaMarcia), ("guasto", pompaGuasto));
        NuovoOggetto(ref a, quadro, "passo", "sequenza", 684, 40, 300, 130, "ogg.passo", ("passo", passo));
        NuovoOggetto(ref a, quadro, "livello", "misura_analogica", 40, 210, 300, 140, "ogg.livello", ("valore", livello));
        NuovoOggetto(ref a, quadro, "temperatura", "misura_analogica", 362, 210, 300, 140, "ogg.temperatura", ("valore", temperatura));
        NuovoOggetto(ref a, quadro, "pressione", "misura_analogica", 684, 210, 300, 140, "ogg.pressione", ("valore", pressione));
        NuovoOggetto(ref a, quadro, "emergenza", "spia_allarme", 40, 400, 300, 140, "ogg.emergenza", ("allarme", emergenza));
        NuovoOggetto(ref a, quadro, "livello_alto", "spia_allarme", 362, 400, 300, 140, "ogg.livello_alto", ("allarme", allarmeLivello));
        NuovoOggetto(ref a, quadro, "guasto_pompa", "spia_allarme", 684, 400, 300, 140, "ogg.pompa_1_guasto", ("allarme", pompaGuasto));

        NuovoOggetto(ref a, impianto, "livello", "misura_analogica", 40, 60, 220, 150, "ogg.livello", ("valore", livello));
        NuovoOggetto(ref a, impianto, "pompa", "motore_onoff", 290, 60, 220, 150, "ogg.pompa_1", ("stato", pompaMarcia), ("guasto", pompaGuasto));
        NuovoOggetto(ref a, impianto, "valvola", "valvola", 540, 60, 220, 150, "ogg.valvola_1", ("aperta", valvolaAperta), ("chiusa", valvolaChiusa));
        NuovoOggetto(ref a, impianto, "pressione", "misura_analogica", 790, 60, 200, 150, "ogg.pressione", ("valore", pressione));
        NuovoOggetto(ref a, impianto, "temperatura", "misura_analogica", 40, 250, 220, 150, "ogg.temperatura", ("valore", temperatura));
        NuovoOggetto(ref a, impianto, "passo", "sequenza", 290, 250, 220, 150, "ogg.passo", ("passo", passo));
        NuovoOggetto(ref a, impianto, "filtro", "spia_allarme", 540, 250, 220, 150, "ogg.filtro", ("allarme", filtro));
        NuovoOggetto(ref a, impianto, "guasto_pompa", "spia_allarme", 790, 250, 200, 150, "ogg.pompa_1_guasto", ("allarme", pompaGuasto));
        NuovoOggetto(ref a, impianto, "automatico", "spia_stato", 40, 440, 470, 120, "ogg.automatico", ("stato", automatico));

        // ── Comandi, parametri, allarmi --------------------------------------
        // Il comando agisce sulla marcia della pompa e ha una finestra di conferma: è il
        // modo in cui l'utente non cambia uno stato per uno sbaglio di clic. Il comando
        // scrive `Pompa_1_Comando`, ma il ritorno vero è `Pompa_1_Marcia`.
        //
        // Il contratto del comando dice «scrivi `Pompa_1_Comando`, aspetta che
        // `Pompa_1_Marcia` lo rispecchi» entro tre secondi: senza, mancare la conferma
        // lascerebbe l'impianto su una marcia che nessuno ha misurato.
        var comando = automazione.AggiungiComando(new Comando(Id(p, "comando/pompa_1"), p, "Pompa_1_Marcia", GenereComando.Livello, pompaCmd.TagId,
            Ruolo.Operatore, "comando.pompa_1.conferma", rev));
        automazione.ImpostaContratto(new ContrattoComando(comando.ComandoId, p,
            null, null, null, null, pompaMarcia.TagId, true, 3000, rev));
        automazione.AggiungiParametro(new Parametro(Id(p, "parametro/soglia_livello"), p, "Soglia_Livello_Alto", sogliaLivello.TagId,
            0.5, 5.0, "m", Ruolo.Manutentore, false, rev));
        automazione.AggiungiParametro(new Parametro(Id(p, "parametro/ritardo_allarme"), p, "Ritardo_Allarme", ritardo.TagId,
            0.0, 600.0, "s", Ruolo.Manutentore, false, rev));

        NuovoAllarme(ref a, "Emergenza", emergenza, Gravita.Blocco, "allarme.emergenza");
        NuovoAllarme(ref a, "Pompa_1_Guasto", pompaGuasto, Gravita.Guasto, "allarme.pompa_1_guasto");
        NuovoAllarme(ref a, "Livello_Alto", allarmeLivello, Gravita.Avviso, "allarme.livello_alto");
        NuovoAllarme(ref a, "Temperatura_Alta", allarmeTemperatura, Gravita.Avviso, "allarme.temperatura_alta");
        NuovoAllarme(ref a, "Filtro_Da_Pulire", filtro, Gravita.Segnalazione, "allarme.filtro");
        automazione.Ruoli(p);

        // ── Testi: tre lingue per intero -------------------------------------
        // Le lingue mancanti sono difetti di pubblicazione dello SCADA.
        foreach (var (chiave, (it, pl, en)) in Testi)
        {
            sinottico.ImpostaTesto(new Testo(p, chiave, "it", it, quando));
            sinottico.ImpostaTesto(new Testo(p, chiave, "pl", pl, quando));
            sinottico.ImpostaTesto(new Testo(p, chiave, "en", en, quando));
        }

        // ── Tema, navigazione e base dello SCADA -----------------------------
        basi.ImpostaTema(p, TemaJit(), rev);
        basi.ImpostaNavigazione(p, new NavigazioneScada(
            Versione: 1, Principale: quadro.PageId, RitornoAllaPrincipaleS: 120,
            Voci: new VoceMenu[]
            {
                new(quadro.PageId, null, "menu.panoramica", "casa", null),
                new(impianto.PageId, null, "menu.impianto", "sinottico", null),
                new(null, "allarmi", "menu.allarmi", "allarme", null),
                new(null, "comandi", "menu.comandi", "comando", "Operatore"),
                new(null, "parametri", "menu.parametri", "parametro", "Manutentore"),
                new(null, "ricette", "menu.ricette", "ricetta", "Operatore"),
                new(null, "trend", "menu.trend", "trend", null),
                new(null, "impostazioni", "menu.impostazioni", "impostazioni", null),
            }), rev);
        basi.ImpostaRicetta(p, new RicettaScada(
            "Ricetta_Produzione", "ricetta.produzione",
            RuoloScrittura: "Operatore", RuoloModifica: "Manutentore",
            Voci: new VoceRicetta[]
            {
                new(spTemperatura.TagId, "ricetta.temperatura", 0, 95, spTemperatura.Unita),
                new(spLivello.TagId, "ricetta.livello", 0.5, 4.5, spLivello.Unita),
                new(tempoCiclo.TagId, "ricetta.tempo_ciclo", 10, 3600, tempoCiclo.Unita),
                new(velocita.TagId, "ricetta.velocita_pompa", 0, 100, velocita.Unita),
            },
            Record: new RecordRicetta[]
            {
                new("Prodotto_A", "ricetta.prodotto_a", new ValoreRicetta[]
                {
                    new(spTemperatura.TagId, 65), new(spLivello.TagId, 2.5),
                    new(tempoCiclo.TagId, 120), new(velocita.TagId, 80),
                }),
                new("Prodotto_B", "ricetta.prodotto_b", new ValoreRicetta[]
                {
                    new(spTemperatura.TagId, 72), new(spLivello.TagId, 3),
                    new(tempoCiclo.TagId, 90), new(velocita.TagId, 65),
                }),
            }), rev);
        basi.ImpostaStorico(p, new StoricoScada(1, 30, 200, 365, new SerieStorico[]
            {
                new(livello.TagId, 1, 0.01),
                new(temperatura.TagId, 1, 0.1),
                new(pressione.TagId, 1, 0.01),
            }), rev);

        return new RiepilogoBaseScada(
            Dispositivi: modello.Dispositivi(p).Select(d => d.Nome).ToList(),
            Tag: modello.Tag(p).Count,
            Pagine: sinottico.Pagine(p).OrderBy(x => x.Ordine).Select(x => x.Nome).ToList(),
            Principale: quadro.Nome,
            Comandi: automazione.Comandi(p).Count,
            Parametri: automazione.Parametri(p).Count,
            Allarmi: automazione.Allarmi(p).Count,
            Ricette: basi.Ricette(p).Select(r => r.Nome).ToList(),
            SerieStorico: basi.Storico(p)?.Serie.Count ?? 0,
            Testi: Testi.Count);
    }

    private static string IdDi(string cosa, ref ContestoBase a) => Id(a.p, cosa);

    private static Tag NuovoTag(ref ContestoBase a, Dispositivo d, string nome, string tipo, string indirizzo, AccessoTag accesso,
        string unita = "", int decimali = 0, string commento = "")
        => a.modello.AggiungiTag(new Tag(IdDi("tag/" + nome, ref a), a.p, d.DeviceId, nome, tipo, unita, decimali,
            null, default(OrigineTag), accesso, indirizzo, null,
            d.DeviceId == a.plc.DeviceId ? 2000 : 5000, commento, a.rev, null));

    private static void NuovoOggetto(ref ContestoBase a, Pagina pg, string chiave, string simbolo, int x, int y, int w, int h, string etichetta,
        params (string ruolo, Tag tag)[] legami)
    {
        var oggetto = a.sinottico.AggiungiOggetto(new OggettoPagina(IdDi($"oggetto/{pg.Nome}/{chiave}", ref a), pg.PageId, simbolo, x, y, w, h, etichetta, "{}"));
        foreach (var (ruolo, tag) in legami)
            a.sinottico.Collega(new Legame(IdDi($"legame/{pg.Nome}/{chiave}/{ruolo}", ref a), oggetto.ObjectId, ruolo, tag.TagId, "{}"));
    }

    /// <summary>
    /// Un allarme attivo su un tag booleano, con la sua gravità e la chiave del testo.
    /// </summary>
    private static void NuovoAllarme(ref ContestoBase a, string nome, Tag tag, Gravita gravita, string testo)
        => a.automazione.AggiungiAllarme(new Allarme(IdDi("allarme/" + nome, ref a), a.p, nome, tag.TagId, true, gravita, testo, true, a.rev));

    /// <summary>
    /// Il nome della risorsa incorporata con il logo di partenza.
    /// </summary>
    public const string RisorsaLogo = "base-scada/logo-zalvoro-emblem.png";

    public static PacchettoBaseScada CostruisciPacchetto(string cartellaUscita, string versione)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(versione, @"^\d+\.\d+\.\d+$"))
            throw new ArgumentException($"«{versione}» non è una versione della forma 2.28.0: finirebbe nel nome del file.");

        var lavoro = Directory.CreateTempSubdirectory("zalvoro-base-scada-").FullName;
        try
        {
            ContenutoPacchetto contenuto;
            Zalvoro.V2.Pacchetto.EsitoCostruzione fatto;
            using (var store = new ZalvoroStore(Path.Combine(lavoro, "base.db")))
            {
                var progetto = store.CreateProject(new Project(
                    IdProgettoPacchetto,
                    "locale",
                    "Base SCADA",
                    "",
                    versione,
                    Path.Combine(lavoro, "progetto"),
                    Costruttore.DataFissa,
                    "",
                    "",
                    "siemens"));
                var modello = new ProgettoScadaStore(store);
                var sinottico = new SinotticoStore(store, modello);
                var automazione = new AutomazioneStore(store, modello);
                var basi = new BaseScadaStore(store, modello, sinottico);
                Crea(modello, sinottico, automazione, basi, progetto, Costruttore.DataFissa);
                // Il progetto di partenza deve passare i controlli che userebbe il progettista:
                // una pagina con un difetto o un testo senza traduzione è un progetto di
                // partenza sbagliato.
                var difetti = sinottico.Pagine(progetto.ProjectId).SelectMany(pg => sinottico.ValidaPagina(progetto.ProjectId, pg.PageId))
                                       .Select(d => d.Motivo).ToList();
                difetti.AddRange(basi.Ricontrolla(progetto.ProjectId));
                var traduzioni = sinottico.Testi(progetto.ProjectId).Select(t => (t.Chiave, t.Lingua.ToLowerInvariant())).ToHashSet();
                difetti.AddRange(sinottico.TraduzioniMancanti(progetto.ProjectId).Select(m => $"traduzione mancante {m.Chiave}/{m.Lingua}"));
                foreach (var (chiave, _) in basi.ChiaviDiTesto(progetto.ProjectId))
                    foreach (var lingua in Lingue.Tutte)
                        if (!traduzioni.Contains((chiave, lingua))) difetti.Add($"traduzione mancante {chiave}/{lingua}");
                if (difetti.Count > 0)
                    throw new InvalidOperationException("La base SCADA non passa i controlli: " + string.Join(" · ", difetti));
                contenuto = CostruisciPacchettoTool.Contenuto(sinottico, modello, automazione, progetto, modello.Tag(progetto.ProjectId), basi);
                Directory.CreateDirectory(cartellaUscita);
                fatto = Costruttore.Costruisci(contenuto, Path.Combine(cartellaUscita, NomeFile(versione)), "Zalvoro");
            }
            SqliteConnection.ClearAllPools();
            var verifica = Verificatore.Verifica(fatto.Percorso, fatto.Manifest.RuntimeMinimo);
            if (!verifica.Valido)
            {
                File.Delete(fatto.Percorso);
                throw new InvalidOperationException("Il verificatore rifiuta il pacchetto base: " + string.Join(" · ", verifica.Guasti.Select(g => $"{g.Campo}: {g.Motivo}")));
            }
            var sidecar = fatto.Percorso + ".sha256";
            File.WriteAllText(sidecar, $"{fatto.Sha256}  {Path.GetFileName(fatto.Percorso)}\n", new UTF8Encoding(false));
            return new PacchettoBaseScada(fatto.Percorso, fatto.Sha256, fatto.Byte, fatto.Manifest, sidecar);
        }
        finally
        {
            // Il temporaneo resta pulito anche quando la costruzione o il verificatore
            // rifiutano: l'errore originale non si perde dietro un'eccezione di
            // pulizia, e una build fallita non lascia database e cartelle in giro.
            try { Directory.Delete(lavoro, true); }
            catch (IOException) { /* il sistema lo ripulirà */ }
            catch (UnauthorizedAccessException) { /* idem */ }
        }
    }

    /// <summary>Lo stato condiviso tra <see cref="Crea"/> e i suoi aiutanti.</summary>
    private struct ContestoBase
    {
        public string p;
        public ProgettoScadaStore modello;
        public Dispositivo plc;
        public string rev;
        public SinotticoStore sinottico;
        public AutomazioneStore automazione;
    }
}
