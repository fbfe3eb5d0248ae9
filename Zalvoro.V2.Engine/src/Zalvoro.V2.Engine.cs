using System;

using Microsoft.Data.Sqlite;

using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

// Il BudgetAccountant non calcola nulla e non decide nulla: tiene il registro.
// Ogni chiamata a un modello passa da qui, perché un'attività autonoma è il caso
// in cui i costi si fanno silenziosamente.
//
// Il prelievo è a due tempi, com'è una prenotazione vera: prima si impegna una
// cifra per la chiamata che sta per partire, e alla chiusura si registra il
// consumo reale.
public sealed class BudgetAccountant
{
    private readonly ZalvoroStore Store;
    private readonly Core.ICostModel Costs;

    public BudgetAccountant(ZalvoroStore store, Core.ICostModel costModel) { Store = store; Costs = costModel; }

    private SqliteConnection Cn => Store.Connection;

    /// <summary>
    /// Il collegamento all'account, se la piazza lo ha montato. Fuori dalla
    /// piazza e nei test è <c>null</c>: e allora la spesa viene solo tenuta nel
    /// registro, come ha sempre funzionato.
    /// </summary>
    public IAddebitoConsumo? Addebito { get; set; }

    /// <summary>
    /// Impegna una cifra. Se l'attività ha un limite di token e quanto è già
    /// impegnato (consumato più prenotato) lo raggiunge, nega.
    ///
    /// <c>MaxTokens</c> è un budget totale dell'attività, non della singola
    /// chiamata: per questo si contano anche le prenotazioni ancora aperte.
    /// </summary>
    public EsitoPrenotazione Prenota(string taskId, long tokens, decimal? cost,
        string purpose, DateTimeOffset at, long? limiteToken)
    {
        var id = Guid.NewGuid().ToString("n");
        lock (Store.Gate)
        {
            using var t = Store.Begin();

            if (limiteToken is { } limite)
            {
                // Si legge quanto c'è già dentro PRIMA di impegnarsi. Dentro la
                // stessa transazione, sennò due chiamate concorrenti leggerebbero
                // lo stesso numero e sforerebbero insieme.
                long impegnati = 0;
                using (var q = Cn.CreateCommand())
                {
                    q.Transaction = t;
                    q.CommandText = """
                        SELECT COALESCE((SELECT SUM(input_tokens+output_tokens) FROM budget_ledger WHERE task_id=$t),0)
                             + COALESCE((SELECT SUM(tokens) FROM budget_reservations WHERE task_id=$t AND status='Open'),0);
                        """;
                    q.Parameters.AddWithValue("$t", taskId);
                    impegnati = Convert.ToInt64(q.ExecuteScalar() ?? 0L);
                }
                if (impegnati >= limite)
                {
                    t.Rollback();
                    return new(false, "",
                        $"budget dell'attivita' esaurito: gia' impegnati {impegnati} token sul limite "
                        + $"di {limite}. Il lavoro fatto resta nel registro; per continuare serve alzare "
                        + $"il limite.");
                }
            }

            using var cmd = Cn.CreateCommand();
            cmd.Transaction = t;
            cmd.CommandText = """
                INSERT INTO budget_reservations (reservation_id,task_id,tokens,cost,purpose,status,created_at)
                VALUES ($i,$t,$k,$c,$p,'Open',$a);
                """;
            cmd.Parameters.AddWithValue("$i", id);
            cmd.Parameters.AddWithValue("$t", taskId);
            cmd.Parameters.AddWithValue("$k", tokens);
            cmd.Parameters.AddWithValue("$c", cost is { } v ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$p", purpose);
            cmd.Parameters.AddWithValue("$a", at.ToString("O"));
            cmd.ExecuteNonQuery();
            t.Commit();
        }
        return new(true, id, "");
    }

    public string Reserve(string taskId, long tokens, decimal? cost, string purpose, DateTimeOffset at)
    {
        var esito = Prenota(taskId, tokens, cost, purpose, at, null);
        if (!esito.Ok) throw new InvalidOperationException(esito.Motivo);
        return esito.Id;
    }

    /// <summary>Chiude una prenotazione registrando il consumo reale.</summary>
    public bool Settle(string reservationId, string taskId, string provider, string model,
        long inputTokens, long outputTokens, DateTimeOffset at)
    {
        var cost = Costs.Cost(provider, model, inputTokens, outputTokens);
        var note = Costs.Explain(provider, model);
        lock (Store.Gate)
        {
            using var t = Store.Begin();
            // UNIQUE(reservation_id) sul ledger: una stessa chiamata non si
            // conta due volte. Se fallisce, la prenotazione non si chiude.
            try
            {
                using (var cmd = Cn.CreateCommand())
                {
                    cmd.Transaction = t;
                    cmd.CommandText = """
                        INSERT INTO budget_ledger (reservation_id,task_id,provider,model,input_tokens,output_tokens,cost,cost_measured,note,at)
                        VALUES ($r,$t,$p,$m,$i,$o,$c,$cm,$n,$a);
                        """;
                    cmd.Parameters.AddWithValue("$r", reservationId);
                    cmd.Parameters.AddWithValue("$t", taskId);
                    cmd.Parameters.AddWithValue("$p", provider);
                    cmd.Parameters.AddWithValue("$m", model);
                    cmd.Parameters.AddWithValue("$i", inputTokens);
                    cmd.Parameters.AddWithValue("$o", outputTokens);
                    cmd.Parameters.AddWithValue("$c", cost is { } v ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("$cm", cost is null ? 0 : 1);
                    cmd.Parameters.AddWithValue("$n", note);
                    cmd.Parameters.AddWithValue("$a", at.ToString("O"));
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = Cn.CreateCommand())
                {
                    cmd.Transaction = t;
                    cmd.CommandText = "UPDATE budget_reservations SET status='Settled', closed_at=$a WHERE reservation_id=$r AND status='Open';";
                    cmd.Parameters.AddWithValue("$a", at.ToString("O"));
                    cmd.Parameters.AddWithValue("$r", reservationId);
                    cmd.ExecuteNonQuery();
                }
                if (cost is { } costo) Addebito?.Addebita(Cn, t, new ConsumoDaAddebitare(taskId, reservationId,
                    provider, model, costo, Costs.Currency(provider, model),
                    inputTokens, outputTokens));
                t.Commit();
                return true;
            }
            catch (SqliteException e) when (e.SqliteErrorCode == 19) // vincolo violato: riga duplicata
            {
                t.Rollback();
                return false;
            }
        }
    }

    public void Release(string reservationId, string reason, DateTimeOffset at)
    {
        lock (Store.Gate)
        {
            using var t = Store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = t;
            cmd.CommandText = "UPDATE budget_reservations SET status='Released', closed_at=$a, purpose=purpose||' | rilasciata: '||$r WHERE reservation_id=$i AND status='Open';";
            cmd.Parameters.AddWithValue("$a", at.ToString("O"));
            cmd.Parameters.AddWithValue("$r", reason);
            cmd.Parameters.AddWithValue("$i", reservationId);
            cmd.ExecuteNonQuery();
            t.Commit();
        }
    }

    /// <summary>
    /// Alla ripresa del supervisore niente di prima è ancora in corso: tenere
    /// aperta una prenotazione lascerebbe l'attività senza budget per sempre.
    /// Meglio rilasciarla, lasciando nel testo il perché.
    /// </summary>
    public int ReleaseOrphans(string taskId, DateTimeOffset at)
    {
        lock (Store.Gate)
        {
            using var t = Store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = t;
            cmd.CommandText = "UPDATE budget_reservations SET status='Released', closed_at=$a, purpose=purpose||' | rilasciata alla ripresa (chiamata interrotta)' WHERE task_id=$t AND status='Open';";
            cmd.Parameters.AddWithValue("$a", at.ToString("O"));
            cmd.Parameters.AddWithValue("$t", taskId);
            var n = cmd.ExecuteNonQuery();
            t.Commit();
            return n;
        }
    }

    public Core.BudgetState State(string taskId)
    {
        lock (Store.Gate)
        {
            long spent = 0, reserved = 0;
            decimal costSpent = 0m, costReserved = 0m;
            bool measured = true;

            using (var cmd = Cn.CreateCommand())
            {
                cmd.CommandText = "SELECT COALESCE(SUM(input_tokens+output_tokens),0), COALESCE(SUM(CAST(cost AS REAL)),0), MIN(cost_measured) FROM budget_ledger WHERE task_id=$t;";
                cmd.Parameters.AddWithValue("$t", taskId);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    spent = r.GetInt64(0);
                    costSpent = (decimal)r.GetDouble(1);
                    measured = r.IsDBNull(2) || r.GetInt32(2) == 1;
                }
            }
            using (var cmd = Cn.CreateCommand())
            {
                cmd.CommandText = "SELECT COALESCE(SUM(tokens),0), COALESCE(SUM(CAST(cost AS REAL)),0) FROM budget_reservations WHERE task_id=$t AND status='Open';";
                cmd.Parameters.AddWithValue("$t", taskId);
                using var r = cmd.ExecuteReader();
                if (r.Read()) { reserved = r.GetInt64(0); costReserved = (decimal)r.GetDouble(1); }
            }
            return new BudgetState(spent, costSpent, reserved, costReserved, measured);
        }
    }

    public BudgetCheck Check(AgentTask task, DateTimeOffset startedAt, DateTimeOffset now)
    {
        var s = State(task.TaskId);

        if (s.TokensCommitted >= task.Limits.MaxTokens)
            return new(false, StopReason.TokenBudgetExhausted,
                $"consumati {s.TokensSpent} token (prenotati {s.TokensReserved}) sul limite di {task.Limits.MaxTokens}");

        // Un limite di costo non verificabile non passa in silenzio: o si smette
        // o il limite lo si toglie.
        if (task.Limits.MaxCost is { } maxCost)
        {
            if (!s.CostMeasured)
                return new(false, StopReason.CostBudgetExhausted,
                    "è impostato un limite di costo ma la tariffa del modello non è configurata: "
                    + "il costo non è misurato, quindi il limite non è verificabile");
            if (s.CostSpent + s.CostReserved >= maxCost)
                return new(false, StopReason.CostBudgetExhausted,
                    $"costo {s.CostSpent:0.####} sul limite di {maxCost:0.####}");
        }

        if (now - startedAt >= task.Limits.MaxWallClock)
            return new(false, StopReason.WallClockExhausted,
                $"tempo trascorso {now - startedAt:g} sul limite di {task.Limits.MaxWallClock:g}");

        return BudgetCheck.Ok;
    }
}
