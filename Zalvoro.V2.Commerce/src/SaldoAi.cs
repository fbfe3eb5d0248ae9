/*
 * Keeps an account's AI credit in SQLite as lots of micro-euro. Each lot is either a monthly
 * included allowance or a purchased top-up, and each lot tracks its spent, reserved and revoked
 * amounts. A request moves through these states: Prenota reserves credit across lots and within
 * its job budget; Inviata, then optionally Incerta, marks it sent; it then ends as Liquida
 * (settled at measured cost), annulled, or expired by ChiudiRichiesteScadute. Every public write
 * runs in one store transaction. Each write first calls AssicuraIncluso, so the current month's
 * allowance exists before balances are read. Deterministic lot and movement ids with INSERT OR
 * IGNORE make replays insert nothing.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>Saldo AI addebitabile per conto. Ogni unità è un microEUR.</summary>
public sealed class SaldoAi
{
    public const long MicroEuroPerEuro = 1_000_000;
    /// <summary>
    /// Multiplied by the seat count when a monthly included lot is credited: 3 seats give
    /// 30,000,000 microEUR.
    /// </summary>
    public const long InclusoMensilePerPostazione = 10_000_000; // 10,00 EUR/postazione/mese.
    /// <summary>
    /// Default age after which a sent or uncertain request is closed unanswered;
    /// TempoMinimoRichiesta is the floor that any caller-supplied limit is raised to.
    /// </summary>
    public static readonly TimeSpan TempoMassimoRichiesta = TimeSpan.FromHours(1);
    public static readonly TimeSpan TempoMinimoRichiesta = TimeSpan.FromMinutes(15);
    private readonly ZalvoroStore _store;
    private readonly IClock _clock;
    public SaldoAi(ZalvoroStore store, IClock clock) { _store = store; _clock = clock; }

    /// <summary>
    /// Tops up the included allowance before reading, so the returned balance already counts the
    /// current month.
    /// </summary>
    public StatoSaldoAi Stato(string contoId) => _store.InTransazione(delegate(SqliteConnection cn, SqliteTransaction tx)
    {
        AssicuraIncluso(cn, tx, contoId);
        return StatoIn(cn, tx, contoId);
    });

    /// <summary>Il saldo incluso esiste solo durante un abbonamento pagato e verificato.</summary>
    public bool HaAbbonamentoZalvoroPagatoAttivo(string contoId) => _store.InTransazione(delegate(SqliteConnection cn, SqliteTransaction tx)
    {
        AssicuraIncluso(cn, tx, contoId);
        // Requires the paid period, subscription and licence to belong to the same account, the
        // licence to be non-trial and unrevoked, and the current time to fall inside the period.
        using var d = Comando(cn, tx, "SELECT 1 FROM ai_periodi_pagati p JOIN abbonamenti a ON a.abbonamento_id=p.abbonamento_id\nJOIN licenze l ON l.licenza_id=a.licenza_id\nWHERE p.conto_id=$c AND a.conto_id=$c AND l.conto_id=$c AND p.revocato=0\nAND a.codice IN ('zalvoro-mensile','zalvoro-annuale','zalvoro-mensile-202610') AND l.prodotto='Zalvoro' AND l.prova=0\nAND l.revocata_il='' AND p.inizio<=$q AND p.fine>$q LIMIT 1;", ("$c", contoId), ("$q", Ora));
        return d.ExecuteScalar() is not null;
    });
    public IReadOnlyList<MovimentoAi> Movimenti(string contoId, int quanti = 50) => _store.InLettura(cn =>
    {
        // Newest entries first by insertion order; the count is clamped to 1..200, so 0 returns
        // one entry and 500 returns 200.
        using var c = Comando(cn, null, "SELECT id,tipo,microeuro,riferimento,creato_il FROM ai_movimenti WHERE conto_id=$c ORDER BY rowid DESC LIMIT $n;", ("$c", contoId), ("$n", Math.Clamp(quanti, 1, 200)));
        using var r = c.ExecuteReader();
        var lista = new List<MovimentoAi>();
        while (r.Read()) lista.Add(new(r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetString(3), Data(r.GetString(4))));
        return lista;
    });

    public RichiestaSaldoAi? Richiesta(string contoId, string richiestaId) => _store.InLettura(cn => LeggiRichiesta(cn, null, contoId, richiestaId));

    /// <summary>Aumenta o riduce il tetto di un lavoro senza toccare richieste già avviate. La riduzione non scende sotto «speso + prenotato».</summary>
    public bool AggiornaBudget(string contoId, string lavoroId, long nuovoMassimoMicroEuro)
    {
        // Validation happens outside the transaction, so bad ids never open one.
        Identificativo(contoId); Identificativo(lavoroId);
        if (nuovoMassimoMicroEuro <= 0) throw new ArgumentException("Il budget del lavoro deve essere positivo.");
        return _store.InTransazione(delegate(SqliteConnection cn, SqliteTransaction tx)
        {
            using var c = Comando(cn, tx, "SELECT budget,speso,prenotato FROM ai_lavori WHERE conto_id=$c AND lavoro_id=$l;", ("$c", contoId), ("$l", lavoroId));
            long precedente;
            using (var r = c.ExecuteReader())
            {
                // An unknown job returns false rather than creating it; jobs are only created by
                // Prenota.
                if (!r.Read()) return false;
                // Example: budget 10M, spent 4M, reserved 3M; a new limit of 6M is rejected and 7M
                // is accepted.
                if (nuovoMassimoMicroEuro < r.GetInt64(1) + r.GetInt64(2)) throw new ArgumentException("Il nuovo limite è inferiore al consumo già effettuato o prenotato.");
                precedente = r.GetInt64(0);
            }
            Esegui(cn, tx, "UPDATE ai_lavori SET budget=$b WHERE conto_id=$c AND lavoro_id=$l;", ("$b", nuovoMassimoMicroEuro), ("$c", contoId), ("$l", lavoroId));
            // A random movement id makes every real change a separate zero-amount log entry; an
            // unchanged limit logs nothing.
            if (precedente != nuovoMassimoMicroEuro) Movimento(cn, tx, "budget:" + Guid.NewGuid().ToString("n"), contoId, "budget", 0, $"{lavoroId}: {precedente} → {nuovoMassimoMicroEuro} microEUR");
            return true;
        });
    }

    public EsitoPrenotazioneAi Prenota(string contoId, string lavoroId, string richiestaId, long maxCostoMicroEuro, long budgetLavoroMicroEuro, string impronta, TariffaAi tariffa)
    {
        // All four ids are checked for blank, overlong or control-character values before any
        // database work.
        Identificativo(contoId); Identificativo(lavoroId); Identificativo(richiestaId); Identificativo(impronta); tariffa.Controlla();
        if (maxCostoMicroEuro <= 0 || budgetLavoroMicroEuro <= 0) throw new ArgumentException("Massimo richiesta e budget del lavoro devono essere positivi.");
        return _store.InTransazione(delegate(SqliteConnection cn, SqliteTransaction tx)
        {
            var esistente = LeggiRichiesta(cn, tx, contoId, richiestaId);
            // Replaying the same request id with identical parameters returns the stored request
            // with the second flag false. The flag is true only after a fresh reservation. Any
            // parameter mismatch is refused without touching the balance.
            if (esistente is not null)
                return esistente.LavoroId == lavoroId && esistente.Impronta == impronta && esistente.MassimoMicroEuro == maxCostoMicroEuro && esistente.BudgetLavoroMicroEuro == budgetLavoroMicroEuro && esistente.Tariffa == tariffa
                    ? new EsitoPrenotazioneAi(true, false, esistente)
                    : new EsitoPrenotazioneAi(false, false, esistente, "Identificativo di richiesta già usato con parametri diversi.");

            AssicuraIncluso(cn, tx, contoId);
            var stato = StatoIn(cn, tx, contoId);
            // Any outstanding debt on purchased lots blocks new spending entirely, even when
            // included credit remains.
            if (stato.DebitoMicroEuro > 0) return new EsitoPrenotazioneAi(false, false, null, "Saldo AI da verificare dopo un rimborso: nessun nuovo consumo avviato.");
            if (stato.DisponibileMicroEuro < maxCostoMicroEuro) return new EsitoPrenotazioneAi(false, false, null, "Saldo AI insufficiente per la prossima richiesta. Il lavoro resta salvato.");
            // The first reservation for a job fixes its budget; INSERT OR IGNORE leaves an
            // existing budget as it was.
            Esegui(cn, tx, "INSERT OR IGNORE INTO ai_lavori(conto_id,lavoro_id,budget) VALUES($c,$l,$b);", ("$c", contoId), ("$l", lavoroId), ("$b", budgetLavoroMicroEuro));
            using (var cb = Comando(cn, tx, "SELECT budget,speso,prenotato FROM ai_lavori WHERE conto_id=$c AND lavoro_id=$l;", ("$c", contoId), ("$l", lavoroId)))
            using (var br = cb.ExecuteReader()) { if (!br.Read() || br.GetInt64(0) != budgetLavoroMicroEuro) return new EsitoPrenotazioneAi(false, false, null, "Il budget di questo lavoro è già fissato: serve un aggiornamento esplicito."); if (maxCostoMicroEuro > br.GetInt64(0) - br.GetInt64(1) - br.GetInt64(2)) return new EsitoPrenotazioneAi(false, false, null, "Budget AI del lavoro raggiunto. Il lavoro resta salvato."); }
            var ora = Ora;
            Esegui(cn, tx, "INSERT INTO ai_richieste(conto_id,richiesta_id,lavoro_id,impronta,stato,massimo,budget,tariffa_json,creata_il,aggiornata_il)\nVALUES($c,$r,$l,$h,'prenotata',$m,$b,$t,$q,$q);",
                ("$c", contoId), ("$r", richiestaId), ("$l", lavoroId), ("$h", impronta), ("$m", maxCostoMicroEuro), ("$b", budgetLavoroMicroEuro), ("$t", System.Text.Json.JsonSerializer.Serialize(tariffa)), ("$q", ora));
            var restante = maxCostoMicroEuro;
            // Spends included credit first, then lots by earliest expiry (no expiry last), then by
            // id. Example: a 3M request with 2M included and 5M purchased reserves 2M and 1M.
            // Frozen lots report zero available and are skipped.
            foreach (var lotto in Lotti(cn, tx, contoId).Where(l => l.Attivo(_clock.Now) && l.Disponibile > 0).OrderBy(l => l.Tipo == "incluso" ? 0 : 1).ThenBy(l => l.ScadeIl ?? DateTimeOffset.MaxValue).ThenBy(l => l.Id))
            {
                var uso = Math.Min(lotto.Disponibile, restante);
                Esegui(cn, tx, "UPDATE ai_lotti SET prenotato=prenotato+$m WHERE id=$i;", ("$m", uso), ("$i", lotto.Id));
                Esegui(cn, tx, "INSERT INTO ai_allocazioni(conto_id,richiesta_id,lotto_id,prenotato) VALUES($c,$r,$i,$m);", ("$c", contoId), ("$r", richiestaId), ("$i", lotto.Id), ("$m", uso));
                restante -= uso;
                if (restante == 0) break;
            }
            // The earlier availability check should make this unreachable; throwing rolls back the
            // whole transaction, including the request row.
            if (restante != 0) throw new InvalidOperationException("Allocazione del saldo AI incoerente.");
            // The job's reserved total grows by the full maximum, not by the measured cost, until
            // the request is closed.
            Esegui(cn, tx, "UPDATE ai_lavori SET prenotato=prenotato+$m WHERE conto_id=$c AND lavoro_id=$l;", ("$m", maxCostoMicroEuro), ("$c", contoId), ("$l", lavoroId));
            return new EsitoPrenotazioneAi(true, true, LeggiRichiesta(cn, tx, contoId, richiestaId));
        });
    }
    /// <summary>
    /// Moves only from prenotata; returns true only when exactly one row changed, so a second call
    /// returns false.
    /// </summary>
    public bool Inviata(string contoId, string richiestaId) => _store.InTransazione((SqliteConnection cn, SqliteTransaction tx) => Esegui(cn, tx, "UPDATE ai_richieste SET stato='inviata',aggiornata_il=$q WHERE conto_id=$c AND richiesta_id=$r AND stato='prenotata';", ("$q", Ora), ("$c", contoId), ("$r", richiestaId)) == 1);
    /// <summary>Esito trasporto sconosciuto: la richiesta resta aperta e con saldo prenotato.</summary>
    public void Incerta(string contoId, string richiestaId) => _store.InTransazione((SqliteConnection cn, SqliteTransaction tx) => Esegui(cn, tx, "UPDATE ai_richieste SET stato='incerta',aggiornata_il=$q WHERE conto_id=$c AND richiesta_id=$r AND stato='inviata';", ("$q", Ora), ("$c", contoId), ("$r", richiestaId)));
    public RichiestaSaldoAi Liquida(string contoId, string richiestaId, ConsumoAi consumo, string rispostaProviderId, Action<SqliteConnection, SqliteTransaction>? salvaRisposta = null)
    {
        // Consumption and provider response id are validated before the transaction opens.
        consumo.Controlla(); Identificativo(rispostaProviderId);
        return _store.InTransazione(delegate(SqliteConnection cn, SqliteTransaction tx)
        {
            var r = LeggiRichiesta(cn, tx, contoId, richiestaId) ?? throw new ArgumentException("Richiesta AI non trovata.");
            // A repeat with the same consumption and response returns the stored result; any
            // difference throws instead of charging again.
            if (r.Stato == "liquidata")
                return r.Consumo == consumo && r.RispostaProviderId == rispostaProviderId ? r : throw new InvalidOperationException("Una richiesta liquidata non può cambiare consumo o risposta.");
            if (r.Stato is not ("inviata" or "incerta")) throw new InvalidOperationException("Si liquida soltanto una richiesta inviata al fornitore.");
            var costo = r.Tariffa.CostoMicroEuro(consumo);
            // The charge is capped at the reserved maximum. Example: a measured cost of 4.2M
            // against a 3M maximum stores costo 4.2M and addebitato 3M.
            var addebito = Math.Min(costo, r.MassimoMicroEuro);
            // The caller's response storage runs inside the same transaction, so it commits or
            // rolls back together with the charge.
            salvaRisposta?.Invoke(cn, tx);
            ChiudiAllocazioni(cn, tx, r, addebito);
            Esegui(cn, tx, "UPDATE ai_richieste SET stato='liquidata',costo=$k,addebitato=$a,risposta_provider=$p,\nconsumo_json=$u,aggiornata_il=$q WHERE conto_id=$c AND richiesta_id=$r;", ("$k", costo), ("$a", addebito), ("$p", rispostaProviderId), ("$u", System.Text.Json.JsonSerializer.Serialize(consumo)), ("$q", Ora), ("$c", contoId), ("$r", richiestaId));
            // The movement id is derived from account and request, so at most one consumption
            // entry per request can exist.
            Movimento(cn, tx, "consumo:" + contoId + ":" + richiestaId, contoId, "consumo", -addebito, richiestaId);
            return LeggiRichiesta(cn, tx, contoId, richiestaId)!;
        });
    }
    /// <summary>Usa soltanto per errori locali prima dell'uscita effettiva della richiesta. Dopo l'invio in incerto resta da riconciliare.</summary>
    public bool AnnullaNonInviata(string contoId, string richiestaId) => _store.InTransazione(delegate(SqliteConnection cn, SqliteTransaction tx)
    {
        // Only a request still in prenotata can be cancelled here; sent, uncertain or closed
        // requests return false.
        var r = LeggiRichiesta(cn, tx, contoId, richiestaId);
        if (r is null || r.Stato != "prenotata") return false;
        // A zero charge releases every reserved lot amount and the job's reservation without
        // spending anything.
        ChiudiAllocazioni(cn, tx, r, 0);
        Esegui(cn, tx, "UPDATE ai_richieste SET stato='annullata',aggiornata_il=$q WHERE conto_id=$c AND richiesta_id=$r;", ("$q", Ora), ("$c", contoId), ("$r", richiestaId));
        return true;
    });
    /// <summary>All'avvio-processo non restano prenotazioni provvisorie senza risposta: riservare saldo indefinitamente bloccherebbe il budget mensile protetto.</summary>
    public int AnnullaPrenotazioniNonInviateAlRiavvio() => _store.InTransazione(delegate(SqliteConnection cn, SqliteTransaction tx)
    {
        // Ids are collected first and the reader is closed before the updates run on the same
        // connection.
        var ids = new List<(string, string)>();
        using (var c = Comando(cn, tx, "SELECT conto_id,richiesta_id FROM ai_richieste WHERE stato='prenotata';"))
        using (var r = c.ExecuteReader()) while (r.Read()) ids.Add((r.GetString(0), r.GetString(1)));
        foreach (var (conto, id) in ids)
        {
            var richiesta = LeggiRichiesta(cn, tx, conto, id)!;
            ChiudiAllocazioni(cn, tx, richiesta, 0);
            Esegui(cn, tx, "UPDATE ai_richieste SET stato='annullata',aggiornata_il=$q WHERE conto_id=$c AND richiesta_id=$r;", ("$q", Ora), ("$c", conto), ("$r", id));
            // Zero-amount movement so each release leaves a trace; the id is unique per request.
            Movimento(cn, tx, "riavvio:" + conto + ":" + id, conto, "prenotazione_annullata", 0, id);
        }
        return ids.Count;
    });
    public const string MovimentoNonMisurato = "costo_non_misurato";
    /// <summary>Restituisce le prenotazioni bloccate dopo un tempo ragionevole senza conferma del fornitore (inviata o incerta),
    /// annotando che il costo non è misurabile e lasciandolo a carico del servizio. Idempotente: una richiesta già chiusa non
    /// vale più come aperta, quindi una seconda chiamata non produce nulla.</summary>
    public IReadOnlyList<RichiestaSaldoAi> ChiudiRichiesteScadute(TimeSpan? tempoMassimo = null)
    {
        // A shorter limit is raised to the minimum: passing 5 minutes behaves as 15.
        var massimo = tempoMassimo ?? TempoMassimoRichiesta;
        if (massimo < TempoMinimoRichiesta) massimo = TempoMinimoRichiesta;
        // The cutoff is a UTC round-trip string, like the stored timestamps, so the SQL string
        // comparison follows time order.
        var soglia = Formato(_clock.Now - massimo);
        return _store.InTransazione(delegate(SqliteConnection cn, SqliteTransaction tx)
        {
            var ids = new List<(string, string)>();
            using (var c = Comando(cn, tx, "SELECT conto_id,richiesta_id FROM ai_richieste WHERE stato IN ('inviata','incerta') AND aggiornata_il<=$s ORDER BY aggiornata_il;", ("$s", soglia)))
            using (var r = c.ExecuteReader()) while (r.Read()) ids.Add((r.GetString(0), r.GetString(1)));
            var chiuse = new List<RichiestaSaldoAi>();
            foreach (var (conto, id) in ids)
            {
                // Read before the state change, so the note keeps the previous state and last
                // update time.
                var richiesta = LeggiRichiesta(cn, tx, conto, id)!;
                // Controllo dello stato e chiusura nello stesso UPDATE: due processi concorrenti non restituiscono mai due volte.
                if (Esegui(cn, tx, "UPDATE ai_richieste SET stato='scaduta',aggiornata_il=$q\nWHERE conto_id=$c AND richiesta_id=$r AND stato IN ('inviata','incerta');", ("$q", Ora), ("$c", conto), ("$r", id)) != 1) continue;
                // Runs only after this call won the conditional update; the full reservation is
                // released with nothing spent.
                ChiudiAllocazioni(cn, tx, richiesta, 0);
                Movimento(cn, tx, "scaduta:" + conto + ":" + id, conto, MovimentoNonMisurato, 0, $"{id}: costo non misurato, a carico del servizio (richiesta «{richiesta.Stato}» dal {richiesta.AggiornataIl:yyyy-MM-dd HH:mm} UTC, " +
                    $"prenotazione di {richiesta.MassimoMicroEuro} microEUR restituita)");
                // Re-read so the returned request shows the scaduta state.
                chiuse.Add(LeggiRichiesta(cn, tx, conto, id)!);
            }
            return chiuse;
        });
    }
    /// <summary>Richieste chiuse per scadenza, in ordine dalla più recente.</summary>
    public IReadOnlyList<RichiestaSaldoAi> RichiesteScadute(int quante = 100) => _store.InLettura(delegate(SqliteConnection cn)
    {
        var ids = new List<(string, string)>();
        // Most recently closed first; the count is clamped to 1..1000.
        using (var c = Comando(cn, null, "SELECT conto_id,richiesta_id FROM ai_richieste WHERE stato='scaduta' ORDER BY aggiornata_il DESC LIMIT $n;", ("$n", Math.Clamp(quante, 1, 1000))))
        using (var r = c.ExecuteReader()) while (r.Read()) ids.Add((r.GetString(0), r.GetString(1)));
        return ids.Select(k => LeggiRichiesta(cn, null, k.Item1, k.Item2)!).ToList();
    });
    /// <summary>Rifiuto economico definitivo del fornitore, non un esito incerto. Annulla soltanto richieste inviate e non ancora liquidate.</summary>
    public bool RifiutataDalFornitore(string contoId, string richiestaId) => _store.InTransazione(delegate(SqliteConnection cn, SqliteTransaction tx)
    {
        var r = LeggiRichiesta(cn, tx, contoId, richiestaId);
        // An uncertain request is not accepted here, so it stays open until it is settled or
        // expires.
        if (r is null || r.Stato != "inviata") return false;
        ChiudiAllocazioni(cn, tx, r, 0);
        Esegui(cn, tx, "UPDATE ai_richieste SET stato='annullata',aggiornata_il=$q WHERE conto_id=$c AND richiesta_id=$r;", ("$q", Ora), ("$c", contoId), ("$r", richiestaId));
        return true;
    });

    internal void AccreditaAcquistoIn(SqliteConnection cn, SqliteTransaction tx, string contoId, string incassoId, long imponibileCent)
    {
        // Only 2000, 5000 or 10000 cent are accepted. Each cent is 10,000 microEUR, so 2000 cent
        // gives a 20,000,000 microEUR lot.
        if (imponibileCent is not (2000 or 5000 or 10000)) throw new ArgumentException("Importo ricarica AI non previsto.");
        // The lot id comes from the payment, so a repeated credit inserts nothing. The lot has no
        // expiry.
        NuovoLotto(cn, tx, "acquisto:" + incassoId, contoId, "acquistato", incassoId, checked(imponibileCent * 10000), null);
    }
    internal void PeriodoPagatoIn(SqliteConnection cn, SqliteTransaction tx, string contoId, string incassoId, string abbonamentoId, DateTimeOffset inizio, DateTimeOffset fine, int postazioni, bool ammissibile = true)
    {
        // Requires an end after the start and 1..10000 seats.
        if (fine <= inizio || postazioni is < 1 or > 10000) throw new ArgumentException("Periodo AI pagato non valido.");
        // A non-eligible period is stored as already revoked, so it never grants an included
        // allowance.
        Esegui(cn, tx, "INSERT OR IGNORE INTO ai_periodi_pagati(incasso_id,conto_id,abbonamento_id,inizio,fine,postazioni,revocato) VALUES($i,$c,$a,$d,$f,$p,$r);", ("$i", incassoId), ("$c", contoId), ("$a", abbonamentoId), ("$d", Formato(inizio)), ("$f", Formato(fine)), ("$p", postazioni), ("$r", ammissibile ? 0 : 1));
    }
    internal void RimborsoIn(SqliteConnection cn, SqliteTransaction tx, string contoId, string incassoId, long imponibileTotaleRimborsatoCent, bool totale, string tipo = "rimborso")
    {
        var acquistoId = "acquisto:" + incassoId;
        // The argument is the total refunded so far. The revoked amount only grows and is capped
        // at the lot's initial value. Example: a 50M lot refunded 2000 cent gives 20M revoked, and
        // a later total of 1500 cent leaves it at 20M.
        Esegui(cn, tx, "UPDATE ai_lotti SET revocato=MIN(iniziale,MAX(revocato,$m)) WHERE id=$i AND conto_id=$c;", ("$m", checked(imponibileTotaleRimborsatoCent * 10000)), ("$i", acquistoId), ("$c", contoId));
        if (totale)
        {
            // A full refund also revokes the paid period and every included lot credited from that
            // payment.
            Esegui(cn, tx, "UPDATE ai_periodi_pagati SET revocato=1 WHERE incasso_id=$i AND conto_id=$c;", ("$i", incassoId), ("$c", contoId));
            Esegui(cn, tx, "UPDATE ai_lotti SET revocato=iniziale WHERE tipo='incluso' AND riferimento=$i AND conto_id=$c;", ("$i", incassoId), ("$c", contoId));
        }
        // The amount is part of the movement id, so each new refunded total logs once and replays
        // log nothing.
        Movimento(cn, tx, $"{tipo}:{incassoId}:{imponibileTotaleRimborsatoCent}", contoId, tipo, 0, incassoId);
    }
    /// <summary>
    /// Runs three steps in order. It revokes included lots of revoked licences. It rebuilds missing
    /// paid periods from invoices. It then credits the current month's allowance for each active
    /// subscription.
    /// </summary>
    private void AssicuraIncluso(SqliteConnection cn, SqliteTransaction tx, string contoId)
    {
        // Revoca il saldo incluso legato a licenze revocate per motivi diversi da una sospensione.
        Esegui(cn, tx, "UPDATE ai_lotti SET revocato=iniziale WHERE conto_id=$c AND tipo='incluso' AND riferimento IN (\n    SELECT p.incasso_id FROM ai_periodi_pagati p JOIN abbonamenti a ON a.abbonamento_id=p.abbonamento_id\n    JOIN licenze l ON l.licenza_id=a.licenza_id\n    WHERE p.conto_id=$c AND l.revocata_il<>'' AND l.motivo_revoca NOT LIKE $s);", ("$c", contoId), ("$s", "sospesa: %"));
        // Ricostruisce i periodi pagati storici soltanto da incassi non rimborsati e dalla descrizione delle fatture.
        using (var c = Comando(cn, tx, "SELECT b.abbonamento_id,b.fine_periodo,b.postazioni,b.codice,i.incasso_id,i.rimborsato_cent,i.totale_cent,f.descrizione\nFROM abbonamenti b JOIN licenze l ON l.licenza_id=b.licenza_id\nJOIN incassi i ON i.licenza_id=b.licenza_id\nJOIN fatture f ON f.chiave_idempotenza=i.chiave_fattura\nWHERE b.conto_id=$c AND b.codice IN ('zalvoro-mensile','zalvoro-annuale','zalvoro-mensile-202610') AND b.fine_periodo<>''\nAND l.revocata_il='' AND i.totale_cent>0\nAND NOT EXISTS(SELECT 1 FROM ai_periodi_pagati p WHERE p.incasso_id=i.incasso_id);", ("$c", contoId)))
        {
            var storiche = new List<(string, DateTimeOffset, DateTimeOffset, int, string)>();
            using (var r = c.ExecuteReader()) while (r.Read())
            {
                // Skips payments refunded in full and periods already ended; only periods still
                // running are rebuilt.
                if (r.GetInt64(5) >= r.GetInt64(6) || Data(r.GetString(1)) <= _clock.Now) continue;
                // Annual subscriptions span 12 months and others span 1. A period whose start
                // cannot be found unambiguously is not rebuilt.
                if (InizioStoricoDaFattura(r.GetString(7), Data(r.GetString(1)), r.GetString(3) == "zalvoro-annuale" ? 12 : 1) is { } inizioStorico)
                    storiche.Add((r.GetString(0), inizioStorico, Data(r.GetString(1)), r.GetInt32(2), r.GetString(4)));
            }
            foreach (var p in storiche) PeriodoPagatoIn(cn, tx, contoId, p.Item5, p.Item1, p.Item2, p.Item3, p.Item4, true);
        }
        using var b = Comando(cn, tx, "SELECT p.incasso_id,p.abbonamento_id,p.inizio,p.fine,p.postazioni FROM ai_periodi_pagati p\nJOIN abbonamenti a ON a.abbonamento_id=p.abbonamento_id JOIN licenze l ON l.licenza_id=a.licenza_id\nWHERE p.conto_id=$c AND p.revocato=0 AND l.revocata_il='' ORDER BY p.inizio DESC;", ("$c", contoId));
        var attivi = new List<(string Incasso, string Abbonamento, DateTimeOffset Inizio, DateTimeOffset Fine, int Postazioni)>();
        using (var r = b.ExecuteReader()) while (r.Read())
        {
            var inizio = Data(r.GetString(2)); var fine = Data(r.GetString(3));
            if (inizio <= _clock.Now && _clock.Now < fine) attivi.Add((r.GetString(0), r.GetString(1), inizio, fine, r.GetInt32(4)));
        }
        // Rows come newest start first, so First keeps the latest active period of each
        // subscription.
        foreach (var p in attivi.GroupBy(p => p.Abbonamento).Select(g => g.First()))
        {
            // Un saldo per mensilità, contata dall'inizio del periodo pagato.
            var ciclo = 0;
            while (p.Inizio.AddMonths(ciclo + 1) <= _clock.Now) ciclo++;
            var inizioCiclo = p.Inizio.AddMonths(ciclo);
            var fineCiclo = p.Inizio.AddMonths(ciclo + 1);
            if (fineCiclo > p.Fine) fineCiclo = p.Fine;
            var importo = checked(InclusoMensilePerPostazione * p.Postazioni);
            // Sottrae quanto già accreditato come incluso per lo stesso abbonamento nella mensilità corrente.
            long esclusoOperativo = 0;
            // Sums the non-revoked value of unexpired included lots for this subscription created
            // since one month before the cycle end, so only the shortfall is credited.
            using (var f = Comando(cn, tx, "SELECT COALESCE(SUM(iniziale - revocato), 0) FROM ai_lotti\nWHERE conto_id=$c AND tipo='incluso' AND id LIKE $pref AND scade_il>$ora AND creato_il>=$finestraInizio;", ("$c", contoId), ("$pref", "incluso:" + p.Abbonamento + ":%"), ("$ora", Ora), ("$finestraInizio", Formato(fineCiclo.AddMonths(-1)))))
                if (f.ExecuteScalar() is long esclusoPositivo and > 0) esclusoOperativo = esclusoPositivo;
            // The lot id carries the cycle start, so repeated calls within the same cycle insert
            // nothing. The lot expires at the cycle end.
            if (importo - esclusoOperativo > 0) NuovoLotto(cn, tx, "incluso:" + p.Abbonamento + ":" + Formato(inizioCiclo), contoId, "incluso", p.Incasso, importo - esclusoOperativo, fineCiclo);
        }
    }
    /// <summary>Ricava l'inizio del periodo dalla descrizione della fattura, soltanto se è univoco.</summary>
    private static DateTimeOffset? InizioStoricoDaFattura(string descrizione, DateTimeOffset fine, int mesi)
    {
        // Looks for ", dal X al Y," with two day/month/year dates. The 100 ms timeout makes a slow
        // match throw instead of running on.
        var m = System.Text.RegularExpressions.Regex.Match(descrizione, ", dal (\\d{2}/\\d{2}/\\d{4}) al (\\d{2}/\\d{2}/\\d{4}),", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        // The second date must equal the day text Vendite.Giorno gives for the known end.
        if (!m.Success || m.Groups[2].Value != Vendite.Giorno(fine)) return null;
        var meseFine = fine.ToUniversalTime(); var meseFinePrecedente = meseFine.AddMonths(-mesi);
        var inizi = new List<DateTimeOffset>();
        // Tries every day of the month lying the given number of months before the end, at the
        // end's UTC time of day. A candidate is kept when adding the months lands exactly on the
        // end and its day text matches the first date.
        for (int giorno = 1; giorno <= DateTime.DaysInMonth(meseFinePrecedente.Year, meseFinePrecedente.Month); giorno++)
        {
            var locale = new DateTimeOffset(meseFinePrecedente.Year, meseFinePrecedente.Month, giorno, 0, 0, 0, TimeSpan.Zero);
            var d = locale.Add(fine.ToUniversalTime().TimeOfDay);
            if (d.AddMonths(mesi) == fine && Vendite.Giorno(d) == m.Groups[1].Value) inizi.Add(d);
        }
        // Clamping in AddMonths can map several days onto one end, such as 28 to 31 January onto
        // 28 February; anything but exactly one match gives null.
        return inizi.Count == 1 ? inizi[0] : null;
    }
    private void NuovoLotto(SqliteConnection cn, SqliteTransaction tx, string id, string conto, string tipo, string riferimento, long importo, DateTimeOffset? scade)
    {
        // The credit movement is written only when the lot row was actually inserted, so replays
        // do not double-log.
        if (Esegui(cn, tx, "INSERT OR IGNORE INTO ai_lotti(id,conto_id,tipo,riferimento,iniziale,scade_il,creato_il) VALUES($i,$c,$t,$r,$m,$s,$q);", ("$i", id), ("$c", conto), ("$t", tipo), ("$r", riferimento), ("$m", importo), ("$s", scade is null ? "" : Formato(scade.Value)), ("$q", Ora)) == 1)
            Movimento(cn, tx, "accredito:" + id, conto, tipo, importo, riferimento);
    }
    private static HashSet<string> IncassiContestatiAperti(SqliteConnection cn, SqliteTransaction tx, string conto)
    {
        // When the disputes table is absent, no purchase counts as disputed.
        using var t = Comando(cn, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='contestazioni' LIMIT 1;");
        if (t.ExecuteScalar() is null) return new HashSet<string>();
        var aperti = new HashSet<string>(StringComparer.Ordinal);
        using var c = Comando(cn, tx, "SELECT incasso_id FROM contestazioni WHERE conto_id=$c AND stato='aperta';", ("$c", conto));
        using var r = c.ExecuteReader();
        // Empty payment ids are skipped, so a dispute without a payment freezes nothing.
        while (r.Read()) { var incasso = r.GetString(0); if (incasso.Length > 0) aperti.Add(incasso); }
        return aperti;
    }
    private static List<Lotto> Lotti(SqliteConnection cn, SqliteTransaction tx, string conto)
    {
        var contestati = IncassiContestatiAperti(cn, tx, conto);
        using var c = Comando(cn, tx, "SELECT id,tipo,riferimento,iniziale,speso,prenotato,revocato,scade_il FROM ai_lotti WHERE conto_id=$c;", ("$c", conto));
        using var r = c.ExecuteReader();
        var lista = new List<Lotto>();
        while (r.Read())
        {
            var tipo = r.GetString(1); var riferimento = r.GetString(2);
            DateTimeOffset? scade = r.GetString(7).Length > 0 ? Data(r.GetString(7)) : null;
            // Only purchased lots whose payment has an open dispute are frozen; included lots
            // never are.
            lista.Add(new(r.GetString(0), tipo, riferimento, r.GetInt64(3), r.GetInt64(4), r.GetInt64(5), r.GetInt64(6), scade, tipo == "acquistato" && contestati.Contains(riferimento)));
        }
        return lista;
    }

    private StatoSaldoAi StatoIn(SqliteConnection cn, SqliteTransaction tx, string conto)
    {
        var lotti = Lotti(cn, tx, conto);
        var attivi = lotti.Where(l => l.Attivo(_clock.Now)).ToList();
        // Only unexpired lots count toward available credit; expired lots keep their rows but add
        // nothing.
        var incluso = attivi.Where(l => l.Tipo == "incluso").Sum(l => l.Disponibile);
        var acquistato = attivi.Where(l => l.Tipo == "acquistato").Sum(l => l.Disponibile);
        // Debt counts every purchased lot, including expired and frozen ones. Example: 20M
        // initial, 15M spent and 10M revoked after a refund gives 5M debt.
        var debito = lotti.Where(l => l.Tipo == "acquistato").Sum(l => Math.Max(0, l.Speso + l.Prenotato + l.Revocato - l.Iniziale));
        // The reserved total sums every lot. The last field is the earliest expiry among active
        // included lots not fully revoked, and null when there is none.
        return new(incluso, acquistato, lotti.Sum(l => l.Prenotato), incluso + acquistato, attivi.Where(l => l.Tipo == "incluso" && l.Revocato < l.Iniziale).Select(l => l.ScadeIl).Min(), debito);
    }
    private static void ChiudiAllocazioni(SqliteConnection cn, SqliteTransaction tx, RichiestaSaldoAi richiesta, long addebito)
    {
        // Allocations are walked in insertion order, which is the order Prenota reserved them, so
        // included credit is charged first.
        using var c = Comando(cn, tx, "SELECT lotto_id,prenotato FROM ai_allocazioni WHERE conto_id=$c AND richiesta_id=$r ORDER BY rowid;", ("$c", richiesta.ContoId), ("$r", richiesta.RichiestaId));
        var pren = new List<(string, long)>();
        using (var r = c.ExecuteReader()) while (r.Read()) pren.Add((r.GetString(0), r.GetInt64(1)));
        var restante = addebito;
        foreach (var (lotto, prenotato) in pren)
        {
            // Example: reservations of 2M and 1M with a 2.5M charge spend 2M and 0.5M. Each lot's
            // whole reservation is released either way.
            var speso = Math.Min(restante, prenotato);
            Esegui(cn, tx, "UPDATE ai_lotti SET prenotato=prenotato-$p,speso=speso+$s WHERE id=$i;", ("$p", prenotato), ("$s", speso), ("$i", lotto));
            Esegui(cn, tx, "UPDATE ai_allocazioni SET speso=$s WHERE conto_id=$c AND richiesta_id=$r AND lotto_id=$i;", ("$s", speso), ("$c", richiesta.ContoId), ("$r", richiesta.RichiestaId), ("$i", lotto));
            restante -= speso;
        }
        // The job is released by the full maximum and charged by the actual amount, mirroring the
        // increase made in Prenota.
        Esegui(cn, tx, "UPDATE ai_lavori SET prenotato=prenotato-$p,speso=speso+$s WHERE conto_id=$c AND lavoro_id=$l;", ("$p", richiesta.MassimoMicroEuro), ("$s", addebito), ("$c", richiesta.ContoId), ("$l", richiesta.LavoroId));
    }
    private static RichiestaSaldoAi? LeggiRichiesta(SqliteConnection cn, SqliteTransaction? tx, string conto, string richiesta)
    {
        using var c = Comando(cn, tx, "SELECT conto_id,lavoro_id,richiesta_id,impronta,stato,massimo,budget,costo,addebitato,risposta_provider,\n    tariffa_json,consumo_json,creata_il,aggiornata_il FROM ai_richieste WHERE conto_id=$c AND richiesta_id=$r;", ("$c", conto), ("$r", richiesta));
        using var r = c.ExecuteReader();
        // A missing consumption (NULL) stays null; tariff and timestamps are always parsed.
        return !r.Read() ? null : new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetInt64(5), r.GetInt64(6), r.GetInt64(7), r.GetInt64(8), r.GetString(9), System.Text.Json.JsonSerializer.Deserialize<TariffaAi>(r.GetString(10))!, r.IsDBNull(11) ? null : System.Text.Json.JsonSerializer.Deserialize<ConsumoAi>(r.GetString(11)), Data(r.GetString(12)), Data(r.GetString(13)));
    }
    /// <summary>
    /// INSERT OR IGNORE makes a repeated movement id a no-op, which is what keeps the deterministic
    /// ids above idempotent.
    /// </summary>
    private void Movimento(SqliteConnection cn, SqliteTransaction tx, string id, string conto, string tipo, long microEuro, string riferimento) => Esegui(cn, tx, "INSERT OR IGNORE INTO ai_movimenti(id,conto_id,tipo,microeuro,riferimento,creato_il) VALUES($i,$c,$t,$m,$r,$q);", ("$i", id), ("$c", conto), ("$t", tipo), ("$m", microEuro), ("$r", riferimento), ("$q", Ora));
    private string Ora => Formato(_clock.Now);
    /// <summary>
    /// UTC round-trip format, so stored times compare correctly as strings and parse back with
    /// Data.
    /// </summary>
    private static string Formato(DateTimeOffset d) => d.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    private static DateTimeOffset Data(string s) => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture);
    private static void Identificativo(string s) { if (string.IsNullOrWhiteSpace(s) || s.Length > 256 || s.Any(char.IsControl)) throw new ArgumentException("Identificativo AI non valido."); }
    /// <summary>
    /// The caller owns the returned command and must dispose it.
    /// </summary>
    private static SqliteCommand Comando(SqliteConnection cn, SqliteTransaction? tx, string sql, params (string, object)[] parametri)
    {
        var c = cn.CreateCommand(); c.Transaction = tx; c.CommandText = sql;
        foreach (var (n, v) in parametri) c.Parameters.AddWithValue(n, v); return c;
    }
    private static int Esegui(SqliteConnection cn, SqliteTransaction? tx, string sql, params (string, object)[] parametri)
    {
        // Returns the affected row count, which conditional updates above use to tell whether they
        // won.
        using var c = Comando(cn, tx, sql, parametri); return c.ExecuteNonQuery();
    }
    private sealed record Lotto(string Id, string Tipo, string Riferimento, long Iniziale, long Speso, long Prenotato, long Revocato, DateTimeOffset? ScadeIl, bool Congelato)
    {
        /// <summary>
        /// Frozen lots offer nothing. Otherwise availability is initial minus spent, reserved and
        /// revoked, floored at zero: 10M, 3M, 2M and 0 leave 5M.
        /// </summary>
        public long Disponibile => Congelato ? 0 : Math.Max(0, Iniziale - Speso - Prenotato - Revocato);
        /// <summary>
        /// A lot without expiry is always active; one expiring exactly now is already inactive.
        /// </summary>
        public bool Attivo(DateTimeOffset ora) => ScadeIl is null || ScadeIl > ora;
    }
}
