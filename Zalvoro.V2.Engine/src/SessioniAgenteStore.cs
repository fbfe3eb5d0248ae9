namespace Zalvoro.V2.Engine;

using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;

/// <summary>
/// Persistenza atomica degli handoff agente: sessione della
/// conversazione e turni con il loro esito.
///
/// Regola: il turno viene registrato <c>InCorso</c> <b>prima</b> di
/// chiamare il modello, e chiuso con il suo esito dopo la risposta.
/// Se il programma si chiude a metà, il turno resta aperto: all'avvio
/// si dichiara ignoto <b>solo</b> quello, mai una ripetizione.
/// </summary>
public sealed class SessioniAgenteStore
{
    private readonly SqliteConnection cn;
    private readonly object gate;

    /// <summary>
    /// La connessione e il lock sono quelli già usati dallo store:
    /// in SQLite un solo filo scrive, ed è così anche per la sessione.
    /// </summary>
    public SessioniAgenteStore(SqliteConnection cn, object gate)
    {
        this.cn = cn;
        this.gate = gate;
    }

    /// <summary>
    /// Come sopra, e i nomi scritti che questa versione non conosce (esito di un turno, backend)
    /// vengono annotati con dove e che cosa, invece di far fallire la lettura.
    /// </summary>
    public SessioniAgenteStore(SqliteConnection cn, object gate, Action<string, string> annota) : this(cn, gate)
    {
        this.annota = annota;
    }

    private readonly Action<string, string>? annota;

    /// <summary>Un nome conosciuto è restituito com'è; uno sconosciuto viene annotato e sostituito dal ripiego.</summary>
    private T NomeOppure<T>(string dove, string testo, T ripiego) where T : struct, Enum
    {
        if (NomeScritto.Conosciuto<T>(testo, out var trovato)) return trovato;
        annota?.Invoke(dove, testo);
        return ripiego;
    }

    /// <summary>Registra (o aggiorna) la sessione della conversazione.</summary>
    public void Registra(SessioneRegistrata s)
    {
        lock (gate)
        {
            using SqliteCommand c = cn.CreateCommand();
            c.CommandText = """
                INSERT INTO sessioni_agente
                    (conversation_id, project_id, backend, sessione, modello, aperta_il, vista_il, motivo_ripresa)
                VALUES ($c, $p, $b, $s, $m, $a, $v, $r)
                ON CONFLICT(conversation_id) DO UPDATE SET
                    backend = excluded.backend,
                    sessione = excluded.sessione,
                    modello = excluded.modello,
                    vista_il = excluded.vista_il,
                    motivo_ripresa = excluded.motivo_ripresa;
                """;
            c.Parameters.AddWithValue("$c", s.ConversazioneId);
            c.Parameters.AddWithValue("$p", s.ProgettoId);
            c.Parameters.AddWithValue("$b", s.Backend.ToString());
            c.Parameters.AddWithValue("$s", s.Sessione);
            c.Parameters.AddWithValue("$m", s.Modello);
            c.Parameters.AddWithValue("$a", s.ApertaIl.ToString("O"));
            c.Parameters.AddWithValue("$v", s.VistaIl.ToString("O"));
            c.Parameters.AddWithValue("$r", s.MotivoRipresa);
            c.ExecuteNonQuery();
        }
    }

    /// <summary>Sessione registrata della conversazione, o <see langword="null"/>.</summary>
    public SessioneRegistrata? Sessione(string conversazioneId)
    {
        lock (gate)
        {
            using SqliteCommand c = cn.CreateCommand();
            c.CommandText = """
                SELECT conversation_id, project_id, backend, sessione, modello, aperta_il, vista_il, motivo_ripresa
                FROM sessioni_agente WHERE conversation_id = $c;
                """;
            c.Parameters.AddWithValue("$c", conversazioneId);
            using SqliteDataReader r = c.ExecuteReader();
            if (!r.Read())
                return null;
            return new SessioneRegistrata(
                r.GetString(0), r.GetString(1),
                NomeOppure("sessioni_agente.backend", r.GetString(2), default(ModoBackend)),
                r.GetString(3), r.GetString(4),
                DateTimeOffset.Parse(r.GetString(5)),
                DateTimeOffset.Parse(r.GetString(6)),
                r.GetString(7));
        }
    }

    /// <summary>Registra un turno <b>prima</b> di chiamare il modello.</summary>
    public void AvviaTurno(TurnoRegistrato t)
    {
        lock (gate)
        {
            using SqliteCommand c = cn.CreateCommand();
            c.CommandText = """
                INSERT OR IGNORE INTO turni_agente
                    (turno_id, conversation_id, task_id, sessione, avviato_il, esito, concluso_il, dettaglio)
                VALUES ($t, $c, $a, $s, $q, NULL, NULL, '');
                """;
            c.Parameters.AddWithValue("$t", t.TurnoId);
            c.Parameters.AddWithValue("$c", t.ConversazioneId);
            c.Parameters.AddWithValue("$a", t.AttivitaId);
            c.Parameters.AddWithValue("$s", t.Sessione);
            c.Parameters.AddWithValue("$q", t.AvviatoIl.ToString("O"));
            c.ExecuteNonQuery();
        }
    }

    /// <summary>Chiude un turno con il suo esito.</summary>
    public void ConcludiTurno(string turnoId, EsitoTurno esito, string dettaglio,
                              DateTimeOffset quando)
    {
        lock (gate)
        {
            using SqliteCommand c = cn.CreateCommand();
            c.CommandText = """
                UPDATE turni_agente SET esito = $e, dettaglio = $d, concluso_il = $q
                WHERE turno_id = $t AND esito IS NULL;
                """;
            c.Parameters.AddWithValue("$t", turnoId);
            c.Parameters.AddWithValue("$e", esito.ToString());
            c.Parameters.AddWithValue("$d", dettaglio);
            c.Parameters.AddWithValue("$q", quando.ToString("O"));
            c.ExecuteNonQuery();
        }
    }

    /// <summary>Ultimi turni di una conversazione, più recenti per primi.</summary>
    public IReadOnlyList<TurnoRegistrato> Ultimi(string conversazioneId, int quanti)
    {
        lock (gate)
        {
            using SqliteCommand c = cn.CreateCommand();
            c.CommandText = """
                SELECT turno_id, conversation_id, task_id, sessione, avviato_il, esito,
                       concluso_il, dettaglio
                FROM turni_agente
                WHERE conversation_id = $c
                ORDER BY avviato_il DESC
                LIMIT $n;
                """;
            c.Parameters.AddWithValue("$c", conversazioneId);
            c.Parameters.AddWithValue("$n", quanti);
            List<TurnoRegistrato> righe = new();
            using SqliteDataReader r = c.ExecuteReader();
            while (r.Read())
            {
                righe.Add(new TurnoRegistrato(
                    r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    DateTimeOffset.Parse(r.GetString(4)),
                    r.IsDBNull(5) ? null : NomeOppure("turni_agente.esito", r.GetString(5), EsitoTurno.Ignoto),
                    r.IsDBNull(6) ? null : DateTimeOffset.Parse(r.GetString(6)),
                    r.GetString(7)));
            }
            return righe;
        }
    }

    /// <summary>Turni ancora aperti: senza esito, dunque interrotti.</summary>
    public IReadOnlyList<TurnoRegistrato> Sospesi(string conversazioneId)
    {
        lock (gate)
        {
            using SqliteCommand c = cn.CreateCommand();
            c.CommandText = """
                SELECT turno_id, conversation_id, task_id, sessione, avviato_il, dettaglio
                FROM turni_agente WHERE conversation_id = $c AND esito IS NULL ORDER BY avviato_il;
                """;
            c.Parameters.AddWithValue("$c", conversazioneId);
            List<TurnoRegistrato> righe = new();
            using SqliteDataReader r = c.ExecuteReader();
            while (r.Read())
            {
                righe.Add(new TurnoRegistrato(
                    r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    DateTimeOffset.Parse(r.GetString(4)), null, null, r.GetString(5)));
            }
            return righe;
        }
    }

    /// <summary>
    /// Dichiara <b>IGNOTO</b> l'esito di ogni turno lasciato aperto.
    ///
    /// È ciò che all'avvio si può sapere con certezza: il modello era
    /// stato chiamato, non è finito. Il turno non si ripete da solo:
    /// l'esito può avere già prodotto effetti.
    /// </summary>
    public IReadOnlyList<TurnoRegistrato> DichiaraIgnotiISospesi(
        string conversazioneId, DateTimeOffset quando)
    {
        IReadOnlyList<TurnoRegistrato> sospesi = Sospesi(conversazioneId);
        foreach (TurnoRegistrato t in sospesi)
        {
            ConcludiTurno(t.TurnoId, EsitoTurno.Ignoto,
                "Il programma si è chiuso mentre questo turno era in corso. " +
                "L'esito non è noto: può aver già prodotto effetti, e non viene " +
                "ripetuto da solo.", quando);
        }
        return sospesi;
    }
}

/// <summary>
/// Sessione di un backend agente legata a una conversazione Zalvoro.
/// </summary>
public sealed record SessioneRegistrata(
    string ConversazioneId,
    string ProgettoId,
    ModoBackend Backend,
    string Sessione,
    string Modello,
    DateTimeOffset ApertaIl,
    DateTimeOffset VistaIl,
    string MotivoRipresa);

/// <summary>
/// Turno di un backend agente: una chiamata al modello con il suo esito.
/// </summary>
public sealed record TurnoRegistrato(
    string TurnoId,
    string ConversazioneId,
    string AttivitaId,
    string Sessione,
    DateTimeOffset AvviatoIl,
    EsitoTurno? Esito,
    DateTimeOffset? ConclusoIl,
    string Dettaglio);
