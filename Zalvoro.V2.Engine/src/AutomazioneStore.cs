/*
 * Stores a project's commands, command contracts, parameters, alarms and roles in SQLite, using
 * the shared connection of ZalvoroStore. Each new item is first validated against the tag model.
 * Every write runs an Automazione check, and Controlla turns any defects into one
 * ArgumentException. It then inserts under the store's Gate lock in its own transaction, and only
 * after the commit reports the tag use to ProgettoScadaStore through RegistraUtilizzo. Reads take
 * the same lock and map rows back to records, parsing enums from their stored names, while roles
 * are seeded on the first read for a project that has none.
 */
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Scada;
using System.Data.Common;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Comandi, contratti, parametri e allarmi. È la parte del progetto che fa muovere le macchine:
/// si appoggia al modello industriale e gli restituisce il registro degli utilizzi.
/// </summary>
public sealed class AutomazioneStore
{
    /// <summary>
    /// Owns the connection, the Gate lock and the transactions; every query in this class goes
    /// through it.
    /// </summary>
    private readonly ZalvoroStore _store;
    /// <summary>
    /// Tag model: supplies tags for validation and device endpoints for the read period, and
    /// receives a usage record after each successful write.
    /// </summary>
    private readonly ProgettoScadaStore _modello;
    public AutomazioneStore(ZalvoroStore store, ProgettoScadaStore modello)
    {
        _store = store; _modello = modello;
    }
    /// <summary>
    /// Shared connection; commands built on it must be given the open transaction explicitly, as
    /// each write method does.
    /// </summary>
    private SqliteConnection Cn => _store.Connection;

    // ── comandi ──────────────────────────────────────────────────────────────────────
    public Comando AggiungiComando(Comando c)
    {
        // Validation runs before the lock is taken; TagPerId can yield null for an unknown id, and
        // that null is passed to Automazione.Comando as is.
        Controlla(Automazione.Comando(c, _modello.TagPerId(c.TagId)));
        lock (_store.Gate)
        {
            using var tx = _store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO comandi (comando_id, project_id, nome, genere, tag_id, ruolo_minimo, conferma_key, revisione)\r\nVALUES ($i,$p,$n,$g,$t,$r,$c,$rev);";
            cmd.Parameters.AddWithValue("$i", c.ComandoId);
            cmd.Parameters.AddWithValue("$p", c.ProjectId);
            cmd.Parameters.AddWithValue("$n", c.Nome);
            // Enums are stored by name and read back with Enum.Parse, so renaming a GenereComando
            // or Ruolo member makes existing rows fail to load.
            cmd.Parameters.AddWithValue("$g", c.Genere.ToString());
            cmd.Parameters.AddWithValue("$t", c.TagId);
            cmd.Parameters.AddWithValue("$r", c.RuoloMinimo.ToString());
            cmd.Parameters.AddWithValue("$c", c.ConfermaChiave);
            cmd.Parameters.AddWithValue("$rev", c.Revisione);
            // Unico executes the insert and turns a unique-key clash into an ArgumentException
            // carrying this message; the transaction is then disposed without commit.
            Unico(cmd, "un comando di nome '" + c.Nome + "' c'è già");
            tx.Commit();
        }
        // Usage is recorded only after the commit and outside the lock; if the insert threw,
        // nothing is recorded.
        _modello.RegistraUtilizzo(new Utilizzo(c.TagId, GenereUtilizzo.Comando, c.ComandoId, "comando " + c.Nome));
        return c;
    }
    public IReadOnlyList<Comando> Comandi(string projectId)
    {
        lock (_store.Gate)
        {
            List<Comando> l = [];
            using var cmd = Cn.CreateCommand();
            cmd.CommandText = "SELECT comando_id,project_id,nome,genere,tag_id,ruolo_minimo,conferma_key,revisione FROM comandi WHERE project_id=$p ORDER BY nome;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) l.Add(new Comando(r.GetString(0), r.GetString(1), r.GetString(2), Enum.Parse<GenereComando>(r.GetString(3)), r.GetString(4), Enum.Parse<Ruolo>(r.GetString(5)), r.GetString(6), r.GetString(7)));
            return l;
        }
    }

    // ── il contratto: senza di esso il comando non si manda ──────────────────────────
    public IReadOnlyList<Difetto> ProvaContratto(Comando c, ContrattoComando k) =>
        Automazione.Contratto(c, k, _modello.TagPerId(c.TagId), _modello.TagPerId, PeriodoLettura(_modello.TagPerId(c.TagId)));
    public ContrattoComando ImpostaContratto(ContrattoComando k)
    {
        // Loads all commands of the contract's project (taking and releasing the lock) to find the
        // owner; a contract naming an unknown command, or one from another project, is rejected.
        Comando c = Comandi(k.ProjectId).FirstOrDefault(c => c.ComandoId == k.ComandoId)
            ?? throw new ArgumentException("Non esiste nessun comando con identificativo '" + k.ComandoId + "' in questo progetto.");
        Tag? tg = _modello.TagPerId(c.TagId);
        // Same check as ProvaContratto, given the poll period of the tag's plant endpoint, or null
        // when there is none.
        Controlla(Automazione.Contratto(c, k, tg, _modello.TagPerId, PeriodoLettura(tg)));
        lock (_store.Gate)
        {
            using var tx = _store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = tx;
            // Upsert keyed on comando_id: a second call replaces tag references, polarity, window
            // and revision, while project_id keeps its first value.
            cmd.CommandText = "INSERT INTO contratti_comando\r\n    (comando_id, project_id, tag_innesco_id, tag_sequenza_id, tag_ack_id,\r\n     tag_argomento_id, tag_esito_fisico_id, esito_attivo_vero, finestra_ms, revisione)\r\nVALUES ($i,$p,$in,$se,$ac,$ar,$ef,$ev,$fi,$rev)\r\nON CONFLICT(comando_id) DO UPDATE SET\r\n    tag_innesco_id=$in, tag_sequenza_id=$se, tag_ack_id=$ac, tag_argomento_id=$ar,\r\n    tag_esito_fisico_id=$ef, esito_attivo_vero=$ev, finestra_ms=$fi, revisione=$rev;";
            cmd.Parameters.AddWithValue("$i", k.ComandoId);
            cmd.Parameters.AddWithValue("$p", k.ProjectId);
            // Optional tag references are stored as NULL when absent, and Contratti maps NULL back
            // to null.
            cmd.Parameters.AddWithValue("$in", (object?)k.TagInnescoId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$se", (object?)k.TagSequenzaId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ac", (object?)k.TagAckId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ar", (object?)k.TagArgomentoId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ef", (object?)k.TagEsitoFisicoId ?? DBNull.Value);
            // Booleans are stored as 1/0.
            cmd.Parameters.AddWithValue("$ev", k.EsitoFisicoAttivoQuandoVero ? 1 : 0);
            cmd.Parameters.AddWithValue("$fi", k.FinestraOsservazioneMs);
            cmd.Parameters.AddWithValue("$rev", k.Revisione);
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
        // Every tag the contract cites is registered as used by this command; setting the contract
        // again registers them again.
        foreach (string id in k.TagCitati) _modello.RegistraUtilizzo(new Utilizzo(id, GenereUtilizzo.Comando, k.ComandoId, "contratto del comando " + c.Nome));
        return k;
    }
    /// <summary>
    /// A command with no stored contract gets ContrattoComando.Nudo built from its id, project and
    /// revision, so the result is never null; the whole project's contracts are loaded to pick one.
    /// </summary>
    public ContrattoComando Contratto(Comando c) => Contratti(c.ProjectId).GetValueOrDefault(c.ComandoId) ?? ContrattoComando.Nudo(c.ComandoId, c.ProjectId, c.Revisione);
    public IReadOnlyDictionary<string, ContrattoComando> Contratti(string projectId)
    {
        lock (_store.Gate)
        {
            // Keyed by comando_id with ordinal comparison; one row per command because the upsert
            // is keyed on it.
            Dictionary<string, ContrattoComando> d = new(StringComparer.Ordinal);
            using var cmd = Cn.CreateCommand();
            cmd.CommandText = "SELECT comando_id, project_id, tag_innesco_id, tag_sequenza_id, tag_ack_id,\r\n       tag_argomento_id, tag_esito_fisico_id, esito_attivo_vero, finestra_ms, revisione\r\nFROM contratti_comando WHERE project_id=$p;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) d[r.GetString(0)] = new ContrattoComando(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6), r.GetInt32(7) != 0, r.GetInt32(8), r.GetString(9));
            return d;
        }
    }
    /// <summary>
    /// Returns the PollMs of the first endpoint of the tag's device whose Ambiente is Impianto, or
    /// null when the tag is null or no such endpoint exists. For example, a non-Impianto endpoint
    /// at 500 followed by an Impianto one at 200 gives 200.
    /// </summary>
    private int? PeriodoLettura(Tag? tag)
    {
        if (tag is null) return null;
        foreach (Recapito rc in _modello.Recapiti(tag.DeviceId)) if (rc.Ambiente == Ambiente.Impianto) return rc.PollMs;
        return null;
    }

    // ── parametri e allarmi ──────────────────────────────────────────────────────────
    public Parametro AggiungiParametro(Parametro p)
    {
        Controlla(Automazione.Parametro(p, _modello.TagPerId(p.TagId)));
        lock (_store.Gate)
        {
            using var tx = _store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO parametri (parametro_id, project_id, nome, tag_id, minimo, massimo, unita, ruolo_minimo, ritentivo, revisione)\r\nVALUES ($i,$p,$n,$t,$mi,$ma,$u,$r,$ri,$rev);";
            cmd.Parameters.AddWithValue("$i", p.ParametroId);
            cmd.Parameters.AddWithValue("$p", p.ProjectId);
            cmd.Parameters.AddWithValue("$n", p.Nome);
            cmd.Parameters.AddWithValue("$t", p.TagId);
            // Either bound may be absent and is then stored as NULL, which Parametri reads back as
            // null.
            cmd.Parameters.AddWithValue("$mi", (object?)p.Minimo ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ma", (object?)p.Massimo ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$u", p.Unita);
            cmd.Parameters.AddWithValue("$r", p.RuoloMinimo.ToString());
            cmd.Parameters.AddWithValue("$ri", p.Ritentivo ? 1 : 0);
            cmd.Parameters.AddWithValue("$rev", p.Revisione);
            Unico(cmd, "un parametro di nome '" + p.Nome + "' c'è già");
            tx.Commit();
        }
        _modello.RegistraUtilizzo(new Utilizzo(p.TagId, GenereUtilizzo.Parametro, p.ParametroId, "parametro " + p.Nome));
        return p;
    }
    public IReadOnlyList<Parametro> Parametri(string projectId)
    {
        lock (_store.Gate)
        {
            List<Parametro> l = [];
            using var cmd = Cn.CreateCommand();
            cmd.CommandText = "SELECT parametro_id,project_id,nome,tag_id,minimo,massimo,unita,ruolo_minimo,ritentivo,revisione FROM parametri WHERE project_id=$p ORDER BY nome;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) l.Add(new Parametro(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.IsDBNull(4) ? null : r.GetDouble(4), r.IsDBNull(5) ? null : r.GetDouble(5), r.GetString(6), Enum.Parse<Ruolo>(r.GetString(7)), r.GetInt32(8) == 1, r.GetString(9)));
            return l;
        }
    }
    public Allarme AggiungiAllarme(Allarme a)
    {
        Controlla(Automazione.Allarme(a, _modello.TagPerId(a.TagId)));
        lock (_store.Gate)
        {
            using var tx = _store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO allarmi (allarme_id, project_id, nome, tag_id, attivo_quando, gravita, testo_key, ack_separato, revisione)\r\nVALUES ($i,$p,$n,$t,$q,$g,$k,$a,$rev);";
            cmd.Parameters.AddWithValue("$i", a.AllarmeId);
            cmd.Parameters.AddWithValue("$p", a.ProjectId);
            cmd.Parameters.AddWithValue("$n", a.Nome);
            cmd.Parameters.AddWithValue("$t", a.TagId);
            // attivo_quando and ack_separato are stored as 1/0 and read back as true only for 1.
            cmd.Parameters.AddWithValue("$q", a.AttivoQuando ? 1 : 0);
            cmd.Parameters.AddWithValue("$g", a.Gravita.ToString());
            cmd.Parameters.AddWithValue("$k", a.TestoChiave);
            cmd.Parameters.AddWithValue("$a", a.AckSeparatoDaReset ? 1 : 0);
            cmd.Parameters.AddWithValue("$rev", a.Revisione);
            Unico(cmd, "un allarme di nome '" + a.Nome + "' c'è già");
            tx.Commit();
        }
        _modello.RegistraUtilizzo(new Utilizzo(a.TagId, GenereUtilizzo.Allarme, a.AllarmeId, "allarme " + a.Nome));
        return a;
    }
    public IReadOnlyList<Allarme> Allarmi(string projectId)
    {
        lock (_store.Gate)
        {
            List<Allarme> l = [];
            using var cmd = Cn.CreateCommand();
            cmd.CommandText = "SELECT allarme_id,project_id,nome,tag_id,attivo_quando,gravita,testo_key,ack_separato,revisione FROM allarmi WHERE project_id=$p ORDER BY nome;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) l.Add(new Allarme(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt32(4) == 1, Enum.Parse<Gravita>(r.GetString(5)), r.GetString(6), r.GetInt32(7) == 1, r.GetString(8)));
            // SQL orders by name, then a stable sort puts the highest Gravita value first while
            // keeping names alphabetical within each Gravita.
            return l.OrderByDescending(x => x.Gravita).ToList();
        }
    }

    // ── i ruoli del progetto ────────────────────────────────────────────────────────
    /// <summary>
    /// I ruoli di questo progetto con la loro etichetta. Se il progetto non ne ha ancora,
    /// li semina al primo uso con tutti i livelli del modello.
    /// </summary>
    public IReadOnlyList<(Ruolo Ruolo, string EtichettaKey)> Ruoli(string projectId)
    {
        // Read and seed share one hold of the lock, so among callers using this Gate only the
        // first one finds no rows and seeds.
        lock (_store.Gate)
        {
            List<(Ruolo, string)> l = [];
            using (var cmd = Cn.CreateCommand())
            {
                cmd.CommandText = "SELECT ruolo, etichetta_key FROM ruoli WHERE project_id=$p;";
                cmd.Parameters.AddWithValue("$p", projectId);
                using var r = cmd.ExecuteReader();
                while (r.Read()) l.Add((Enum.Parse<Ruolo>(r.GetString(0)), r.GetString(1)));
            }
            // Existing roles come back sorted by enum value, not by label.
            if (l.Count > 0) return l.OrderBy(x => x.Item1).ToList();
            // Seeding writes one row per Ruolo member, with the label key "ruolo." plus the
            // lowercased name; a member named X gets "ruolo.x".
            using var tx = _store.Begin();
            foreach (Ruolo r in Enum.GetValues<Ruolo>())
            {
                using var cmd = Cn.CreateCommand();
                cmd.Transaction = tx;
                // INSERT OR IGNORE skips a row that would violate a constraint instead of failing
                // the whole seed.
                cmd.CommandText = "INSERT OR IGNORE INTO ruoli (project_id, ruolo, etichetta_key) VALUES ($p,$r,$k);";
                cmd.Parameters.AddWithValue("$p", projectId);
                cmd.Parameters.AddWithValue("$r", r.ToString());
                cmd.Parameters.AddWithValue("$k", "ruolo." + r.ToString().ToLowerInvariant());
                cmd.ExecuteNonQuery();
                // The result is built from the values just sent, not re-read from the table.
                l.Add((r, "ruolo." + r.ToString().ToLowerInvariant()));
            }
            tx.Commit();
            return l.OrderBy(x => x.Item1).ToList();
        }
    }
    /// <summary>
    /// Joins all defects into one message, each as "[Campo] Motivo" separated by spaces, so two
    /// defects give "[a] x [b] y"; an empty list passes without throwing.
    /// </summary>
    private static void Controlla(IReadOnlyList<Difetto> difetti)
    {
        if (difetti.Count > 0) throw new ArgumentException(string.Join(" ", difetti.Select(d => "[" + d.Campo + "] " + d.Motivo)));
    }
    // una chiave unica di troppo non è il database che sbaglia: è il nome che si è già preso
    private static void Unico(SqliteCommand cmd, string seDuplicato)
    {
        // 2067 is SQLite's extended code for a UNIQUE constraint failure; any other SQLite error
        // propagates unchanged.
        try { cmd.ExecuteNonQuery(); }
        catch (SqliteException e) when (e.SqliteExtendedErrorCode == 2067) { throw new ArgumentException(seDuplicato + ".", e); }
    }
}
