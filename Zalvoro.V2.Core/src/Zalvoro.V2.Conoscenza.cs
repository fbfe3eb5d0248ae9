/*
 * Defines the knowledge records (published lessons with feedback counters, pages of lessons, local
 * drafts) and a four-field technical fix that is checked in two stages. Normalizzata bounds and
 * NFKC-normalizes each field through Pulisci. PerInvio runs that first, then admits a field for
 * automatic sending only if it uses letters and a small punctuation set and every word is in the
 * fixed Vocabolario. Every validation failure throws ConoscenzaException, so a caller gets either
 * a fully processed record or none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace Zalvoro.V2.Core;

/// <summary>
/// Holds a lesson with its Numero, Impronta and publish time, plus three integer counters that
/// nothing in this record updates.
/// </summary>
public sealed record LezionePubblicata(long Numero, string Id, string Impronta, LezioneTecnica Lezione, DateTimeOffset PubblicataIl, int Utili, int NonApplicabili, int Segnalazioni);
public sealed record PaginaConoscenza(IReadOnlyList<LezionePubblicata> Lezioni, long? Dopo);
/// <summary>
/// Unlike a published lesson it has no Numero or counters, and ProgettoId, ProvaLocale and
/// ContributoId are plain strings that this record does not check.
/// </summary>
public sealed record BozzaConoscenza(string Id, string ProgettoId, LezioneTecnica Lezione, string Impronta, string ProvaLocale, DateTimeOffset CreataIl, string ContributoId);

/// <summary>
/// With Disallow, System.Text.Json throws when the incoming JSON has any property besides these
/// four, instead of dropping it silently.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CorrezioneTecnica(string Sintomo, string Causa, string Soluzione, string Condizioni)
{
    /// <summary>
    /// Limits are 800 characters for Sintomo, Causa and Condizioni and 2000 for Soluzione; the
    /// first field that fails Pulisci throws, so no partial record is ever built.
    /// </summary>
    public CorrezioneTecnica Normalizzata() => new(Pulisci(Sintomo, 800), Pulisci(Causa, 800), Pulisci(Soluzione, 2000), Pulisci(Condizioni, 800));

    /// <summary>
    /// Calls Normalizzata first, so the length and control-character rules apply before the sending
    /// filters; the result is lowercase and on a single line.
    /// </summary>
    public CorrezioneTecnica PerInvio()
    {
        static string Controlla(string testo)
        {
            // Allows letters plus space, period, comma, colon, semicolon, apostrophe, hyphen,
            // parentheses and newline; any digit, underscore, slash, quote or other symbol rejects
            // the field, so DB1 fails on the 1. Combining accents are not letters, so this relies
            // on the earlier NFKC step having composed them: e plus a combining acute becomes é
            // and passes.
            if (testo.Any(x => !char.IsLetter(x) && !" .,:;'-()\n".Contains(x))) throw new ConoscenzaException("La scheda contiene valori, identificativi o sintassi non ammessi all'invio automatico: resta locale.");
            // Tokens are letter runs optionally joined by dots with no space, so tia.portal is one
            // token and fails because no vocabulary entry contains a dot, while a sentence-final
            // build. matches just build. An apostrophe splits words, so dell'errore yields dell
            // and errore, both listed. Example: Build fallita: tipo UDT mancante. passes because
            // every token is in the set.
            if (System.Text.RegularExpressions.Regex.Matches(testo.ToLowerInvariant(), @"[\p{L}]+(?:\.[\p{L}]+)*", System.Text.RegularExpressions.RegexOptions.CultureInvariant).Any(p => !Vocabolario.Contains(p.Value))) throw new ConoscenzaException("La scheda contiene termini non riconosciuti come tecnici pubblici: resta locale per controllo.");
            // Lowercases the text, collapses every whitespace run (newlines included) to one
            // space, then trims, so the example above returns build fallita: tipo udt mancante.
            return System.Text.RegularExpressions.Regex.Replace(testo.ToLowerInvariant(), @"\s+", " ").Trim();
        }
        // Fields are checked in the order Sintomo, Causa, Soluzione, Condizioni; the first failure
        // throws and the later fields are not examined.
        var n = Normalizzata(); return new(Controlla(n.Sintomo), Controlla(n.Causa), Controlla(n.Soluzione), Controlla(n.Condizioni));
    }

    /// <summary>
    /// Built once by splitting the raw string on whitespace, lowercasing each entry and storing it
    /// in an ordinal set, so a mixed-case entry such as getService matches as getservice and
    /// repeated words collapse into one. Lookups are exact, with no stemming, so only the listed
    /// inflections pass.
    /// </summary>
    public static IReadOnlySet<string> Vocabolario { get; } = new HashSet<string>("""
a ad al alla alle agli ai allo all da dal dalla dalle dagli dai dallo dall di del della delle degli dei dello dell
in il lo la le gli i un una uno l d e ed o oppure ma non per con senza su sul sulla sulle negli nella nelle nel
prima dopo durante quando se solo anche perché quindi poi sempre fino già ancora ogni stesso stessa stessi stesse
è sono era erano essere viene vengono stato stata stati state ha hanno tra fra come che cui questo questa questi queste
presente presenti assente assenti mancante mancanti errato errata errati errate corretto corretta corretti corrette
valido valida validi valide disponibile disponibili compatibile compatibili incompatibile incompatibili
iniziale iniziali attuale attuali precedente precedenti successivo successiva successivi successive completo completa
parziale dipendente dipendenti strutturato strutturata strutturati strutturate pubblico pubblica pubblici pubbliche
privato privata locale locali remoto remota simulato simulata reale reale offline online generico generica
obbligatorio obbligatoria opzionale richiesto richiesta richiesti richieste diverso diversa diversi diverse
errore errori avviso avvisi fallimento fallisce fallita fallito riuscita riuscito positivo negativa negativo
causa ipotesi osservata osservato probabile confermata confermato sintomo soluzione condizioni verifica verifiche prova prove
compilazione compilare ricompilare compilato compilata ricompilazione compilatore build compile compiler
tipo tipi datatype type udt struct struttura strutture firma firme interfaccia interfacce parametro parametri
blocco blocchi block blocks fb fc ob db istanza istanze multiistanza routine programma programmi software hardware
simbolo simboli symbolic symbol dichiarazione dichiarazioni dichiarare dichiarato dichiarati riferimento riferimenti
unresolved unknown missing mismatch dependency dependencies dipendenza dipendenze ordine ordinare ordinamento
importazione importare import importato importata esportazione esportare export formato formati schema xml aml caex
sorgente sorgenti source external externalSource plcExternalSource plcBlock plcType plcSoftware generateBlocksFromSource
generazione generare rigenerare generato generata generati codice sintassi syntax linguaggio linguaggi scl st awl stl lad fbd
aggiornare aggiornato aggiornati allineare allineato risolvere risolto correggere corretto modificare modifica modifiche
versione versioni ambiente ambienti sdk api openness tia portal siemens logix codesys twincat schneider rockwell
metodo metodi classe classi oggetto oggetti servizio servizi attributo attributi proprietà enumerazione overload
getService getAttribute getAttributes setAttribute setAttributes getAttributeInfos exclusiveAccess transaction commitOnDispose
transazione transazioni accesso esclusivo exclusive sessione sessioni collegamento collegare collega scollegare connessione
eccezione exception errore error stato stato operazione operazioni risultato risultati esito esiti risposta risposte
copia copie lavoro originale originali progetto progetti salvataggio salvare save saveAs riaprire riapertura archivio
documento documenti radice nodo nodi elemento elementi namespace prefisso prefissi tipo tipi contenuto contenuti
encoding codifica unicode utf ascii conversione convertire numero numeri numerico numerica stringa stringhe bool booleano
integer int dint real word dword byte array indice indici dimensione dimensioni lunghezza offset assoluto assoluti
ottimizzato ottimizzati ottimizzata standard ottimizzazione simbolico simbolici indirizzamento indirizzo indirizzi
inizializzazione inizializzare inizializzato ritenzione retentivo persistente persistenza temporaneo temporanei
driver protocollo runtime pacchetto pacchetti dipendenze libreria librerie assembly riferimento riferimenti restore
netto pulita incrementale totale ricostruire ricostruzione rigenerazione installazione installato installata licenza
lettura scrittura leggere scrivere controllare confrontare confronto corrispondenza identico identica ripetere riprova
attendere attesa timeout scadenza terminata terminato conclusa concluso annullato annullata bloccato bloccata
percorso file cartella cartelle processo processi eseguibile helper host porta porte comando comandi uscita
connessioni aperta aperto chiusa chiuso rilasciare rilascio memoria cache iniziare avvio inizializzare oggetto
sincronizzazione sincronizzare asincrono sincrono risposta completamento risultato risultato stato
pannello hmi wincc unified classico tag allarme allarmi ricetta ricette visualizzazione visualizzazioni
cpu plc dispositivo dispositivi canale canali modulo moduli catalogo cataloghi configurazione configurare configurato
protezione protetto protetta protetti permesso permessi autorizzazione autorizzazioni supporto supportato supportata
necessario necessaria necessari necessarie richiede richiedono deve devono può possono evita evitare mantiene mantenere
invece tramite mediante oltre entrambi entrambe stesso problema problema successiva compilazione
the a an and or of to from with without before after during when if only also not is are was were
requires required supported unsupported failed successful success failure retry rebuild full incremental
compile compilation import export source sources type types symbol symbols dependency dependencies
instance instances interface parameter parameters format schema version environment object method
transaction session connection exclusive access read write save open close release valid invalid
optimized standard absolute addressing local remote simulated actual initial values initialization
check verify verified condition conditions cause solution error warning warnings result timeout
function data library libraries public private generic available unavailable generate generated
declaration declared unresolved missing incompatible mismatch stale changed updated update
""".Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(x => x.ToLowerInvariant()), StringComparer.Ordinal);

    internal static string Pulisci(string s, int max)
    {
        // Length is tested on the raw input before trimming, so surrounding spaces count toward
        // max. Null, empty or whitespace-only input throws. Newline is the only control character
        // allowed, so carriage return and tab are rejected.
        if (string.IsNullOrWhiteSpace(s) || s.Length > max || s.Any(c => char.IsControl(c) && c != '\n')) throw new ConoscenzaException("Compilare sintomo, causa, soluzione e condizioni entro i limiti, senza caratteri di controllo.");
        // FormKC folds compatibility forms, for example full-width letters to plain ones and the
        // fi ligature to f and i, and composes accents; the letter check in PerInvio depends on
        // that composition.
        return s.Normalize(System.Text.NormalizationForm.FormKC).Trim();
    }
}
