/*
 * Connects the commercial side of the product: it holds one instance of each commerce component,
 * built on the same store and clock, plus the billing records of companies and clients, the tariff
 * list and the sale rules. Engine work first asks PuoLavorare before a model runs, then the Engine
 * calls Addebita inside its own transaction to deduct credits from the active account. A paid
 * checkout notice goes through AccreditaDaAvviso, which credits the account and issues or suspends
 * the invoice in one transaction. The active account comes from a per-request AsyncLocal value,
 * falling back to the installation account, and PerQuestaRichiesta scopes it.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Il commercio di Zalvoro 2: anagrafiche, listino, crediti, fatture e condizioni di vendita.
///
/// Senza crediti attivi il prodotto lavora esattamente come oggi: nessun saldo, nessuna
/// scalatura, nessun errore.
/// </summary>
public sealed class Commercio : IAddebitoConsumo
{
    /// <summary>Il conto a cui va il consumo quando non c'e' nessun conto attivo.</summary>
    public const string ContoSenzaNome = "senza-conto";

    /// <summary>
    /// Every timestamp this class writes, on company data, client data, tariffs and invoices, comes
    /// from this clock.
    /// </summary>
    private readonly IClock _clock;
    private readonly ZalvoroStore _store;

    /// <summary>
    /// Builds all components and then creates the client data table if it is missing, so the
    /// constructor can run on every start against an existing database.
    /// </summary>
    public Commercio(ZalvoroStore store, IClock clock)
    {
        _clock = clock;
        _store = store;
        Impostazioni = new Impostazioni(store);
        Conti = new Conti(store, clock);
        Crediti = new Crediti(store, clock);
        SaldoAi = new SaldoAi(store, clock);
        Fatture = new Fatture(store, clock);
        Verifiche = new Verifiche(store, clock);
        RecuperoPassword = new RecuperoPassword(store, clock);
        Recessi = new Recessi(store, clock);
        Licenze = new Licenze(store, clock);
        Attivazioni = new Attivazioni(store, clock);
        ProveDiZalvoro = new ProveDiZalvoro(store, clock);
        // Built after Verifiche because it receives that instance, so moving it above would pass
        // null.
        Download = new CatalogoDownload(store, clock, Verifiche);
        // Receives this while the constructor is still running, so properties assigned further
        // down, such as Conservazione, are still null at that point.
        Vendite = new Vendite(store, clock, this, null);
        PartiteIva = new PartiteIva(store, clock);
        Accettazioni = new Accettazioni(store, clock);
        AvvisiDiRinnovo = new AvvisiDiRinnovo(store, clock, this);
        AvvisiDiServizio = new AvvisiDiServizio(store, clock, this);
        Conservazione = new Conservazione(store, clock);
        // CREATE TABLE IF NOT EXISTS makes the step repeatable: a second construction on the same
        // database changes nothing.
        store.InTransazione((cn, tx) =>
        {
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    "CREATE TABLE IF NOT EXISTS anagrafiche_clienti (" +
                    "    conto_id TEXT PRIMARY KEY," +
                    "    dati_json TEXT NOT NULL," +
                    "    aggiornata_il TEXT NOT NULL" +
                    ");";
                cmd.ExecuteNonQuery();
                // The returned 0 only satisfies the result type of InTransazione and is not used.
                return 0;
            }
        });
    }

    /// <summary>Se il servizio AI gestito e' attivo: senza, le ricariche AI non si vendono.</summary>
    public bool AiGestitaDisponibile { get; set; }

    public Impostazioni Impostazioni { get; }
    public Conti Conti { get; }
    public Crediti Crediti { get; }
    public SaldoAi SaldoAi { get; }
    public Fatture Fatture { get; }
    public Verifiche Verifiche { get; }
    public RecuperoPassword RecuperoPassword { get; }
    public Recessi Recessi { get; }
    public Licenze Licenze { get; }
    public Attivazioni Attivazioni { get; }
    public ProveDiZalvoro ProveDiZalvoro { get; }
    public CatalogoDownload Download { get; }
    public Vendite Vendite { get; }
    public PartiteIva PartiteIva { get; }
    public Accettazioni Accettazioni { get; }
    public AvvisiDiRinnovo AvvisiDiRinnovo { get; }
    public AvvisiDiServizio AvvisiDiServizio { get; }
    public Conservazione Conservazione { get; }

    /// <summary>Il conto dell'installazione: vale quando nessuna richiesta ne imposta uno suo.</summary>
    public string? ContoInstallazione { get; set; }

    /// <summary>
    /// Il conto della richiesta in corso: vale solo per il flusso asincrono che lo ha impostato,
    /// e ha la precedenza su <see cref="ContoInstallazione"/>.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<string?> _contoDellaRichiesta = new();

    /// <summary>
    /// Runs the given action on Dispose, so PerQuestaRichiesta can hand back an IDisposable that
    /// puts the previous account back.
    /// </summary>
    private sealed class Ripristino(System.Action azione) : IDisposable
    {
        public void Dispose() => azione();
    }

    /// <summary>Il conto a nome del quale si sta lavorando adesso.</summary>
    public string? ContoAttivo
    {
        // A request scope wins whenever it holds a non-null value; a scope opened with null falls
        // through to the installation account.
        get => _contoDellaRichiesta.Value ?? ContoInstallazione;
        // Setting writes the installation account only, so inside an open request scope the getter
        // keeps returning the scope's value.
        set => ContoInstallazione = value;
    }

    /// <summary>
    /// Finche' il risultato non viene chiuso, dentro questa richiesta il conto attivo e' quello
    /// indicato; alla chiusura torna quello di prima.
    /// </summary>
    public IDisposable PerQuestaRichiesta(string? contoId)
    {
        // The previous value is kept so nested scopes unwind correctly when each result is
        // disposed in reverse order of opening.
        var precedente = _contoDellaRichiesta.Value;
        _contoDellaRichiesta.Value = contoId;
        // AsyncLocal changes made in a child async flow do not flow back to the caller, so the
        // scope applies to this flow and the calls it awaits.
        return new Ripristino(() => _contoDellaRichiesta.Value = precedente);
    }

    /// <summary>
    /// Read and deserialized from the settings store on every access, so a change through
    /// ImpostaAzienda shows up at once.
    /// </summary>
    public DatiAzienda? Azienda => Anagrafiche.Da<DatiAzienda>(Impostazioni.Leggi(ChiaveAzienda));

    public const string ChiaveAzienda = "azienda.json";

    public void ImpostaAzienda(DatiAzienda dati)
    {
        // Validation runs before the write, so rejected data never reaches the settings store.
        Anagrafiche.Controlla(dati);
        Impostazioni.Scrivi(ChiaveAzienda, Anagrafiche.Json(dati), _clock.Now);
    }

    /// <summary>
    /// Returns the stored billing data of the account; ExecuteScalar yields null when no row
    /// exists, and the value is handed as is to Anagrafiche.Da.
    /// </summary>
    public DatiCliente? ClienteDi(string contoId) => _store.InLettura(cn =>
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT dati_json FROM anagrafiche_clienti WHERE conto_id=$c;";
        cmd.Parameters.AddWithValue("$c", contoId);
        return Anagrafiche.Da<DatiCliente>(cmd.ExecuteScalar() as string);
    });

    public void ImpostaCliente(string contoId, DatiCliente dati)
    {
        // PartitaIva is cleared before validation, so a non-company is checked and stored without
        // one. For example, Azienda false with a VAT number stores the record with PartitaIva
        // null.
        if (!dati.Azienda)
        {
            // Chi non e' un'azienda non ha partita IVA: la si cancella.
            dati = dati with { PartitaIva = null };
        }
        // A validation exception stops here, before any transaction is opened.
        Anagrafiche.Controlla(dati);
        _store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            // Upsert on conto_id: a second call for the same account replaces the JSON and the
            // update time instead of adding a row.
            cmd.CommandText =
                "INSERT INTO anagrafiche_clienti (conto_id,dati_json,aggiornata_il) VALUES ($c,$d,$q) " +
                "ON CONFLICT(conto_id) DO UPDATE SET dati_json=excluded.dati_json, aggiornata_il=excluded.aggiornata_il;";
            cmd.Parameters.AddWithValue("$c", contoId);
            cmd.Parameters.AddWithValue("$d", Anagrafiche.Json(dati));
            cmd.Parameters.AddWithValue("$q", _clock.Now.ToString("O"));
            // The VAT verification update shares the transaction and connection of the upsert, so
            // both writes commit together.
            var scritto = cmd.ExecuteNonQuery();
            // Nella stessa transazione si aggiorna la verifica della partita IVA del conto.
            PartiteIva.AggiornaIn(cn, tx, contoId, dati);
            return scritto;
        });
    }

    /// <summary>
    /// Perche' a un conto non si puo' vendere nulla, oppure null se si può.
    ///
    /// Per un'azienda deve anche esistere una verifica VIES riuscita e non scaduta, e in ogni
    /// caso le condizioni in vigore devono essere state accettate.
    /// </summary>
    public RifiutoDellaVendita? PercheNonSiVende(string contoId, string cosa = "comprare o attivare la prova")
    {
        // Checks run in a fixed order and the first failing one gives the refusal: missing data,
        // data not valid for the portal, VAT verification for companies, then acceptance of the
        // conditions.
        var cliente = ClienteDi(contoId);
        if (cliente is null)
        {
            return new RifiutoDellaVendita("dati",
                $"Prima di {cosa} servono i dati di fatturazione: li inserisci nell'area riservata, alla voce «Dati di fatturazione».");
        }
        try
        {
            // The portal check throws rather than returning a result; its message becomes the
            // refusal text with code "dati".
            Anagrafiche.ControllaPerIlPortale(cliente);
        }
        catch (DatiNonValidiException ex)
        {
            return new RifiutoDellaVendita("dati", ex.Message);
        }

        if (cliente.Azienda)
        {
            // Assicura is called before Per so the verification is read after it has been ensured
            // for the current client data.
            PartiteIva.Assicura(contoId, cliente);
            var verifica = PartiteIva.Per(contoId, cliente);
            // No verification record is handled like a pending one. Any outcome not listed here
            // leaves the switch and goes on to the expiry check below.
            switch (verifica?.Esito)
            {
                case null:
                case "in-attesa":
                    return new RifiutoDellaVendita("partita-iva-in-attesa",
                        "Stiamo verificando la tua partita IVA sul servizio VIES della Commissione europea, che non ha ancora risposto. Riproviamo da soli: torna fra qualche minuto.");
                case "non-valida":
                    return new RifiutoDellaVendita("partita-iva-non-valida",
                        $"La partita IVA {cliente.PartitaIva} risulta non valida sul servizio VIES della Commissione europea: controllala nei dati di fatturazione. Se è giusta, chiedi di verificarla di nuovo o scrivici.");
                case "fuori-ue":
                    return new RifiutoDellaVendita("fuori-ue",
                        "Per un'azienda con sede fuori dall'Unione europea la partita IVA non si verifica online: scrivici a info@negozio.example e ti mandiamo l'offerta.");
            }
            // Even a passing outcome refuses the sale once Scaduta reports it expired: for
            // example, outcome "valida" but expired gives the same "partita-iva-in-attesa" code as
            // a pending check.
            if (verifica is not null && PartiteIva.Scaduta(verifica))
            {
                // L'ultima verifica e' scaduta: si verifica di nuovo, non si vende.
                return new RifiutoDellaVendita("partita-iva-in-attesa",
                    "La verifica della tua partita IVA sul servizio VIES della Commissione europea va rifatta, e il VIES non ha ancora risposto. " +
                    "Riproviamo da soli: torna fra qualche minuto.");
            }
        }
        // Le condizioni in vigore vanno accettate prima del pagamento, per quel testo e per quei dati contrattuali.
        var condizioni = TestiLegali.Condizioni;
        var versione = condizioni.Versione;
        // The acceptance must match the current version, the text fingerprint and the contractual
        // identity built from the client data, so changing any of them requires a new acceptance.
        if (Accettazioni.InVigore(contoId, versione, condizioni.Impronta,
                Anagrafiche.IdentitaContrattuale(cliente)) is null)
        {
            // The more specific reason from PercheAccettareDiNuovo is used when it has one;
            // otherwise the generic request to accept the conditions is shown.
            return new RifiutoDellaVendita("accettazione",
                PercheAccettareDiNuovo(contoId, cliente, cosa) ??
                $"Prima di {cosa} accetta le condizioni generali (versione {versione}) e approva le clausole dell'art. 33 " +
                "con il codice che ti mandiamo per email: lo fai nell'area riservata, alla voce «Condizioni di vendita».");
        }
        return null;
    }

    /// <summary>
    /// Perche' l'ultima accettazione non copre piu' il momento del pagamento, oppure null se copre.
    ///
    /// Se il testo e' cambiato va riletto e accettato di nuovo; se invece sono cambiati i dati
    /// di fatturazione basta accettare di nuovo per il nuovo intestatario.
    /// </summary>
    public string? PercheAccettareDiNuovo(string contoId, DatiCliente? cliente,
                                           string cosa = "comprare o attivare la prova")
    {
        var condizioni = TestiLegali.Condizioni;
        // The lookup passes no fingerprint and no identity, so any earlier acceptance of this
        // version can be found; null means nothing was ever accepted and no specific reason is
        // given.
        var ultima = Accettazioni.InVigore(contoId, condizioni.Versione, null, null);
        if (ultima is null)
        {
            return null;
        }
        // Fingerprints compare case-insensitively, so the same hash written in upper or lower case
        // counts as the same text.
        if (!string.Equals(ultima.ImprontaCondizioni, condizioni.Impronta, StringComparison.OrdinalIgnoreCase))
        {
            return $"Il testo delle condizioni generali (versione {condizioni.Versione}) è stato corretto dopo la tua accettazione: " +
                   $"prima di {cosa} rileggilo e accettalo di nuovo con il codice che ti mandiamo per email.";
        }
        // With matching text, the only reason left to report is a change of billing holder; called
        // from PercheNonSiVende, this branch is reached after the full match failed.
        if (cliente is not null)
        {
            return $"I dati di fatturazione sono cambiati dopo l'accettazione: prima di {cosa} a nome di {cliente.Denominazione} " +
                   "accetta di nuovo le condizioni generali per il nuovo intestatario, con il codice che ti " +
                   "mandiamo per email.";
        }
        return null;
    }

    /// <summary>
    /// Perche' una voce di listino non si puo' vendere oggi, oppure null se si può. Il motivo
    /// di una voce non vendibile lo scrive chi governa il listino.
    /// </summary>
    public string? PercheNonSiVendeLaVoce(VoceListino voce)
    {
        // Checks stop at the first match, so a historical item always gets the historical message,
        // even if it is also marked not sellable.
        if (!voce.NuoviAcquisti)
        {
            return "Questo piano è storico: conserva i rinnovi già attivi, ma non è disponibile per nuovi acquisti.";
        }
        if (!voce.Vendibile)
        {
            return voce.MotivoNonVendibile;
        }
        // AI top-ups depend on the runtime flag AiGestitaDisponibile and not on the price list
        // itself.
        if (voce.Tipo == "ricarica-ai" && !AiGestitaDisponibile)
        {
            return "Le ricariche AI saranno disponibili quando il servizio AI gestito è attivo.";
        }
        // The box edition becomes sellable as soon as the download catalogue reports a box image.
        if (voce.Edizione == "scatola" && Download.ImmagineDellaScatola() is null)
        {
            return "La scatola di teleassistenza si compra dal portale appena pubblichiamo nell'area riservata l'immagine per il Raspberry Pi " +
                   "con Quaravia 2.28.0 o più recente, che legge la sua licenza. Scrivici a info@negozio.example e ti avvisiamo.";
        }
        return null;
    }

    /// <summary>
    /// Perche' una fattura va emessa a mano invece che in automatico, oppure null se si puo'
    /// emettere da sola.
    /// </summary>
    public string? PercheFatturaAMano(DatiCliente cliente, TrattamentoIva iva, decimal imponibile, PartitaIvaVerificata? verifica)
    {
        // The country is trimmed and upper-cased, so " it " and "IT" both count as Italy and null
        // becomes an empty string.
        var nazione = (cliente.Nazione ?? "").Trim().ToUpperInvariant();
        // Only reverse-charge treatment (nature N2.1) for an EU country other than Italy needs a
        // valid VIES check; other treatments skip to the stamp duty check.
        if (iva.Natura == "N2.1" && nazione != "IT" && Anagrafiche.PaesiUe.Contains(nazione))
        {
            var motivo = PartiteIva.PercheNoInversione(verifica, cliente);
            if (motivo is not null)
            {
                return "Inversione contabile non verificata: " + motivo +
                       ". Senza una verifica VIES valida e recente la fattura senza IVA non si emette in automatico: " +
                       "verificare la partita IVA sul VIES ed emettere la fattura a mano, con o senza IVA.";
            }
        }
        // The stamp duty check runs for every client; whether it applies is decided entirely by
        // Iva.BolloDaVerificare on the taxable amount and rate.
        if (Iva.BolloDaVerificare(imponibile, iva.Aliquota))
        {
            return $"Fattura senza IVA di {imponibile:0.00} €, sopra 77,47 €: va emessa a mano con l'imposta di bollo virtuale da " +
                   "2 € (decisione L6 di NORME_VENDITA_ONLINE.md). Il portale non applica il bollo da solo, e Stripe non ha incassato i 2 €.";
        }
        return null;
    }

    /// <summary>Il prezzo di un pacchetto col trattamento IVA del cliente indicato.</summary>
    public PrezzoRicarica Prezzo(PacchettoCrediti pacchetto, DatiCliente? cliente)
    {
        // The taxable amount is always the package price; only the VAT treatment depends on
        // company and client data.
        var azienda = Azienda;
        var imponibile = pacchetto.PrezzoEuro;
        TrattamentoIva trattamento;
        // Without company or client data a fallback treatment at rate 22 marked not automatic is
        // used, so a price can still be shown while its message says the invoice cannot be issued.
        if (azienda is null || cliente is null)
        {
            trattamento = new TrattamentoIva(22, null, null, null, false,
                azienda is null ? "Dati dell'azienda non configurati: la fattura non può essere emessa."
                                : "Dati fiscali del cliente mancanti: la fattura non può essere emessa.");
        }
        else
        {
            trattamento = Iva.Per(azienda, cliente);
        }
        // Total is taxable plus tax; any rounding of the tax comes from Iva.Imposta.
        var imposta = Iva.Imposta(imponibile, trattamento.Aliquota);
        return new PrezzoRicarica(pacchetto, imponibile, trattamento, imposta, imponibile + imposta);
    }

    // --- tariffe ---------------------------------------------------------

    public IReadOnlyList<Tariffa> Tariffe()
    {
        // Tariffs live as one JSON list under the tariffe.json setting.
        var json = Impostazioni.Leggi("tariffe.json");
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }
        // A list that fails to parse reads as empty, like a missing one, so callers never see a
        // JSON exception and every model looks unpriced.
        try
        {
            return JsonSerializer.Deserialize<List<Tariffa>>(json, JsonOpts.Default) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public void ImpostaTariffa(Tariffa tariffa)
    {
        // All three checks run before any read or write, so an invalid tariff leaves the stored
        // list untouched.
        if (tariffa.InputPerMilione < 0 || tariffa.OutputPerMilione < 0)
        {
            throw new ArgumentException("Una tariffa non può essere negativa.");
        }
        if (string.IsNullOrWhiteSpace(tariffa.Valuta))
        {
            throw new ArgumentException("La valuta della tariffa è obbligatoria.");
        }
        if (string.IsNullOrWhiteSpace(tariffa.Fonte))
        {
            throw new ArgumentException("La fonte della tariffa è obbligatoria: un prezzo senza fonte non è verificabile.");
        }
        // Replaces any entry with the same provider and model (ordinal, case-sensitive match),
        // upper-cases the currency and sorts by provider then model. For example, saving p/m with
        // currency "eur" over an existing p/m leaves one p/m entry in "EUR". If the stored list
        // did not parse, it read as empty and the saved list holds only this tariff.
        var elenco = Tariffe()
            .Where(t => t.Provider != tariffa.Provider || t.Modello != tariffa.Modello)
            .Append(tariffa with { Valuta = tariffa.Valuta.ToUpperInvariant() })
            .OrderBy(t => t.Provider).ThenBy(t => t.Modello)
            .ToList();
        // The whole list is rewritten each time, with the change time taken from the clock.
        Impostazioni.Scrivi("tariffe.json", JsonSerializer.Serialize(elenco, JsonOpts.Default), _clock.Now);
    }

    /// <summary>
    /// Il listino come ICostModel. La valuta e' una proprieta' della tariffa, non un
    /// parametro del prodotto: si legge dalla tariffa a ogni chiamata.
    /// </summary>
    public ICostModel Listino() => new ListinoVivo(this);

    /// <summary>
    /// Each call builds a fresh snapshot from the stored tariffs, so a tariff saved after Listino()
    /// was called is seen by the next call on the same object.
    /// </summary>
    private sealed class ListinoVivo(Commercio commercio) : ICostModel
    {
        public decimal? Cost(string provider, string model, long inputTokens, long outputTokens)
            => commercio.Istantanea().Cost(provider, model, inputTokens, outputTokens);

        public string Explain(string provider, string model)
            => commercio.Istantanea().Explain(provider, model);

        public string Currency(string provider, string model)
            => commercio.Istantanea().Currency(provider, model);
    }

    /// <summary>
    /// The key is provider and model joined by "/"; ToDictionary throws if two stored entries
    /// produce the same key.
    /// </summary>
    private ConfiguredCostModel Istantanea() => new(
        Tariffe().ToDictionary(t => t.Provider + "/" + t.Modello,
            t => new ModelRate(t.InputPerMilione, t.OutputPerMilione, t.Valuta, t.Fonte, t.Dal)));

    // --- regole del compito ---------------------------------------------

    /// <summary>
    /// Decide PRIMA che il modello parta, non dopo: una chiamata gia' conclusa
    /// non si disfa piu', e un modello senza tariffa farebbe arrivare in rosso.
    /// </summary>
    public (bool ok, string? errore) PuoLavorare(string provider, string modello)
    {
        // With credits off every model may run: no account, tariff or balance is required.
        if (!Impostazioni.CreditiAttivi)
        {
            return (true, "");
        }
        // The active account is required only in credit mode, because Addebita needs an account to
        // charge.
        if (ContoAttivo is null)
        {
            return (false, "Modalità a crediti attiva: serve l'accesso con email e password prima di lavorare.");
        }
        var listino = Listino();
        // The 1000/1000 token probe only tests whether a tariff exists; a null cost means the
        // provider/model key is missing from the snapshot.
        if (listino.Cost(provider, modello, 1000, 1000) is null)
        {
            return (false, $"Tariffa non configurata per {provider}/{modello}: senza costo misurato non si possono " +
                           "scalare crediti, e il prodotto non inventa un prezzo. Configura la tariffa nelle impostazioni.");
        }
        // I crediti sono in euro: una tariffa in un'altra valuta non si converte.
        var valutaTariffa = listino.Currency(provider, modello);
        // Currency is compared case-insensitively, so only a tariff in EUR passes.
        if (!string.Equals(valutaTariffa, "EUR", StringComparison.OrdinalIgnoreCase))
        {
            return (false, $"La tariffa di {provider}/{modello} è in {valutaTariffa}: i crediti sono in euro e nessun cambio " +
                           "viene inventato. Configura la tariffa in EUR.");
        }
        var saldo = Crediti.Saldo(ContoAttivo);
        // Only a zero or negative balance blocks. Any positive balance allows the run, whatever
        // the run will end up costing.
        if (saldo <= 0)
        {
            return (false, $"Crediti esauriti (saldo {saldo}). Ricarica per continuare: il lavoro fatto resta nel registro.");
        }
        return (true, "");
    }

    /// <summary>
    /// Scala dal conto attivo i crediti di un consumo, nella transazione dell'Engine.
    /// </summary>
    public void Addebita(SqliteConnection cn, SqliteTransaction tx, ConsumoDaAddebitare consumo)
    {
        // Shares the early exit of PuoLavorare: with credits off no movement is ever written.
        if (!Impostazioni.CreditiAttivi)
        {
            return; // il prodotto resta gratuito e locale: nessun saldo, nessuna scalatura
        }
        var moltiplicatore = Impostazioni.Moltiplicatore;
        // The cost is turned into credits with the multiplier from the settings, and the same
        // multiplier is stored with the movement.
        var crediti = Crediti.PerCosto(consumo.Costo, moltiplicatore);
        // A consumption worth zero credits writes no movement at all.
        if (crediti == 0)
        {
            return; // nessun costo: nessun movimento
        }
        // Without an active account the charge goes to ContoSenzaNome. The text sums input and
        // output tokens, for example 1200 + 300 gives "p · 1500 token", and the key "uso:" plus
        // the reservation id ties the movement to that reservation.
        Crediti.AddebitaConsumo(cn, tx, ContoAttivo ?? ContoSenzaNome, crediti,
            $"{consumo.Provider} · {consumo.InputTokens + consumo.OutputTokens} token", "uso:" + consumo.ReservationId,
            consumo.Costo, consumo.Valuta, moltiplicatore);
    }

    // --- fatturazione ----------------------------------------------------

    /// <summary>
    /// La ricarica riuscita (checkout.session.completed con payment_status=paid).
    ///
    /// Il movimento porta come chiave l'ID della sessione Stripe: un avviso ripetuto
    /// non accredita una seconda volta.
    /// </summary>
    public Movimento? AccreditaDaAvviso(string corpoJson, out string esito)
    {
        // Malformed JSON throws from JsonDocument.Parse; every other problem returns null with the
        // reason in esito.
        using var doc = JsonDocument.Parse(corpoJson);
        var root = doc.RootElement;
        // GetString throws if id or type is present but neither a string nor null, so those fields
        // must be JSON strings.
        var id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
        var tipo = root.TryGetProperty("type", out var tipoEl) ? tipoEl.GetString() : null;
        if (id is null || tipo is null)
        {
            esito = "Avviso senza identificativo o tipo.";
            return null;
        }
        if (tipo != "checkout.session.completed")
        {
            esito = "Avviso «" + tipo + "» ignorato: non è il completamento di una ricarica.";
            return null;
        }
        if (!root.TryGetProperty("data", out var dati) || !dati.TryGetProperty("object", out var oggetto))
        {
            esito = "Avviso senza oggetto.";
            return null;
        }
        var pagato = oggetto.TryGetProperty("payment_status", out var pagEl) ? pagEl.GetString() : null;
        // Only the exact value "paid" credits; a missing status is reported as "assente".
        if (pagato != "paid")
        {
            esito = "Sessione non pagata (payment_status = " + (pagato ?? "assente") + "): nessun credito accreditato.";
            return null;
        }
        if (!oggetto.TryGetProperty("metadata", out var meta))
        {
            esito = "Avviso senza metadati: non si sa a chi vada la ricarica.";
            return null;
        }
        var contoId = meta.TryGetProperty("contoId", out var cEl) ? cEl.GetString() : null;
        var crediti = meta.TryGetProperty("crediti", out var qEl) ? qEl.GetString() : null;
        var pacchetto = meta.TryGetProperty("pacchetto", out var pEl) ? pEl.GetString() : null;
        // NumberStyles.None accepts digits only, so "+5", " 5" and "5.0" are rejected, and "0"
        // fails the positive check.
        if (string.IsNullOrWhiteSpace(contoId)
            || !int.TryParse(crediti, System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out var quanti)
            || quanti <= 0)
        {
            esito = "Metadati incompleti: servono contoId e crediti.";
            return null;
        }
        // The key is built from the notice's top-level id, so a repeated delivery of the same
        // notice produces the same key.
        var chiave = "stripe:" + id;
        // Read before the transaction only to choose the wording of esito; the write below still
        // runs with the same key.
        var giaElaborato = Crediti.PerChiave(chiave);

        // When no taxable amount comes with the metadata, it is derived at one cent per credit:
        // 500 credits give 5.00 taxable.
        var imponibile = meta.TryGetProperty("imponibile", out var impEl)
                         && decimal.TryParse(impEl.GetString(), System.Globalization.NumberStyles.Number,
                                             System.Globalization.CultureInfo.InvariantCulture, out var imp)
            ? imp
            : quanti * 0.01m;

        // Crediting and invoice handling share one transaction, so the movement and the invoice or
        // its suspension are written together.
        var (movimento, fattura) = _store.InTransazione((cn, tx) =>
        {
            var scritto = Crediti.ScriviIn(cn, tx, contoId!, quanti, TipoMovimento.Acquisto,
                "Ricarica " + (pacchetto ?? "senza nome"), chiave, null, "EUR", null, false).Movimento;
            var esitoFattura = EmettiFattura(cn, tx, contoId!, chiave, imponibile, quanti, pacchetto);
            return (scritto, esitoFattura);
        });
        // Both messages include the balance after the movement and the invoice outcome; the second
        // one also gives the time of the earlier processing.
        esito = giaElaborato is null
            ? $"Accreditati {quanti} crediti al conto {contoId}. Saldo: {movimento!.SaldoDopo}. {fattura}"
            : $"Avviso già elaborato il {giaElaborato.CreatoIl:yyyy-MM-dd HH:mm}: nessun nuovo accredito. Saldo: {movimento!.SaldoDopo}. {fattura}";
        return movimento;
    }

    private string EmettiFattura(SqliteConnection cn, SqliteTransaction tx, string contoId,
                                 string chiave, decimal imponibile, int quanti, string? pacchetto)
    {
        // Company and client data are read through their own store accesses, not through the cn
        // and tx passed in.
        var azienda = Azienda;
        var cliente = ClienteDi(contoId);
        // Each blocking case records a suspended invoice with its reason and returns the text that
        // ends up in the notice outcome; the order is company, client, automatic treatment, then
        // manual checks.
        if (azienda is null)
        {
            Fatture.SospendiIn(cn, tx, contoId, chiave, imponibile, quanti,
                "Dati dell'azienda non configurati: la fattura non è stata emessa.");
            return "Fattura NON emessa: mancano i dati dell'azienda.";
        }
        if (cliente is null)
        {
            Fatture.SospendiIn(cn, tx, contoId, chiave, imponibile, quanti,
                "Dati fiscali del cliente mancanti: la fattura non è stata emessa.");
            return "Fattura NON emessa: mancano i dati fiscali del cliente.";
        }
        // A treatment that is not automatic suspends the invoice with the treatment's own reason.
        var trattamento = Iva.Per(azienda, cliente);
        if (!trattamento.Automatica)
        {
            Fatture.SospendiIn(cn, tx, contoId, chiave, imponibile, quanti, trattamento.Motivo);
            return "Fattura NON emessa: " + trattamento.Motivo;
        }
        // The VAT check used here is the one currently stored for the account, read through
        // PartiteIva.Per.
        var aMano = PercheFatturaAMano(cliente, trattamento, imponibile, PartiteIva.Per(contoId, cliente));
        if (aMano is not null)
        {
            Fatture.SospendiIn(cn, tx, contoId, chiave, imponibile, quanti, aMano);
            return "Fattura NON emessa: " + aMano;
        }
        // Only when every check passes is an invoice issued, dated by the clock and described with
        // the package name and the credit count.
        var fattura = Fatture.EmettiIn(cn, tx, contoId, chiave, azienda, cliente,
            "Crediti Zalvoro — ricarica " + (pacchetto ?? "senza nome") + " (" + quanti + " crediti)",
            quanti, imponibile, trattamento, _clock.Now);
        return $"Fattura {fattura.NumeroDocumento} emessa per € {fattura.Totale:0.00}.";
    }

    // --------------------------------------------------------------------

    /// <summary>Stato compatto delle impostazioni commerciali.</summary>
    public StatoCommerciale Stato(string? chiaveStripe, string? segretoWebhook)
        => new(
            Impostazioni.CreditiAttivi,
            Impostazioni.Moltiplicatore,
            Impostazioni.Tia,
            Tariffe().Count,
            !string.IsNullOrWhiteSpace(chiaveStripe),
            !string.IsNullOrWhiteSpace(segretoWebhook),
            Conti.Quanti());

    public sealed record PrezzoRicarica(
        PacchettoCrediti Pacchetto, decimal Imponibile, TrattamentoIva Iva, decimal Imposta, decimal Totale)
    {
        /// <summary>
        /// Cents are rounded half away from zero: a total of 12.205 gives 1220.5 and becomes 1221,
        /// while 12.20 gives 1220.
        /// </summary>
        public long CentesimiTotale => (long)decimal.Round(Totale * 100m, MidpointRounding.AwayFromZero);
    }
}
