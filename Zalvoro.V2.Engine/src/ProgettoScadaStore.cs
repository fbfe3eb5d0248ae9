/*
 * Stores a project's devices, per-environment endpoints, tags, tag usages, tag renames and PLC
 * source pages in SQLite, using the connection, lock and transactions of the ZalvoroStore given
 * to the constructor. Every public method holds hw.Gate for its whole run, and each write goes
 * through one transaction from hw.Begin, so an exception before Commit rolls back everything that
 * call wrote. Validazione checks entries before writing, and Esegui turns constraint violations
 * into ArgumentException with a readable message. Tags keep their id across renames, and a newer
 * PLC page marks the older one as superseded, so list readers filter on superseded_by IS NULL.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Scada;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Le tabelle <c>devices</c>, <c>tags</c> e sorelle nel database del
/// progetto.
///
/// <para>Le regole vivono in <c>Zalvoro.V2.Scada</c> e le legge
/// <c>Validazione</c> prima ancora che qui si provi a scrivere qualcosa.</para>
/// </summary>
public sealed class ProgettoScadaStore
{
    /// <summary>
    /// Every method locks on hw.Gate and takes its connection and transactions from hw; this class
    /// never disposes any of them.
    /// </summary>
    private readonly ZalvoroStore hw;
    public ProgettoScadaStore(ZalvoroStore store) { this.hw = store; }

    /// <summary>
    /// All commands are created on this single shared connection, which is why each method uses it
    /// only while holding hw.Gate.
    /// </summary>
    private SqliteConnection Cn
        => this.hw.Connection;

    // ================================================================
    //  Dispositivi
    // ================================================================

    /// <summary>Scrive un dispositivo. Un nome già usato in questo
    /// progetto non si aggiunge.</summary>
    public Dispositivo AggiungiDispositivo(Dispositivo d)
    {
        // Validation runs before the lock is taken, and Spiega joins all defects into one message,
        // so the caller sees every problem at once.
        var difetti = Validazione.Dispositivo(d);
        if (difetti.Count > 0) throw new ArgumentException(Spiega(difetti));

        lock (this.hw.Gate)
        {
            // Disposed when the block ends; if Esegui throws before Commit, the insert is rolled
            // back.
            using var tx = this.hw.Begin();
            using var cmd = this.Cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO devices (device_id, project_id, nome, genere, driver, articolo, firmware, chiave_tia, revisione, creato_il, opzioni_json)
                VALUES ($i,$p,$n,$g,$d,$a,$f,$t,$r,$c,$o);
                """;
            // Values bind by parameter name, not by order, so adding $o first is harmless.
            cmd.Parameters.AddWithValue("$o", ParametriJson(d.Opzioni));
            cmd.Parameters.AddWithValue("$i", d.DeviceId);
            cmd.Parameters.AddWithValue("$p", d.ProjectId);
            cmd.Parameters.AddWithValue("$n", d.Nome);
            cmd.Parameters.AddWithValue("$g", d.Genere.ToString());
            cmd.Parameters.AddWithValue("$d", d.Driver);
            cmd.Parameters.AddWithValue("$a", d.Articolo);
            cmd.Parameters.AddWithValue("$f", d.Firmware);
            cmd.Parameters.AddWithValue("$t", d.ChiaveTia);
            cmd.Parameters.AddWithValue("$r", d.Revisione);
            // The round-trip format "O" keeps the offset; Dispositivi reads it back with
            // DateTimeOffset.Parse, so another format here would break that read.
            cmd.Parameters.AddWithValue("$c", d.CreatoIl.ToString("O"));
            // A constraint violation, such as a second device named 'PLC1' in the same project,
            // throws ArgumentException with this message before Commit is reached.
            Esegui(cmd, $"un dispositivo di nome '{d.Nome}' c'è già in questo progetto");
            tx.Commit();
            return d;
        }
    }

    /// <summary>
    /// I dispositivi di un progetto, in ordine di nome.
    /// </summary>
    public IReadOnlyList<Dispositivo> Dispositivi(string projectId)
    {
        lock (this.hw.Gate)
        {
            var uscita = new List<Dispositivo>();
            using var cmd = this.Cn.CreateCommand();
            // The column order in this SELECT fixes the reader indices below, so adding a column
            // means shifting both together.
            cmd.CommandText = "SELECT device_id,project_id,nome,genere,driver,articolo,firmware,chiave_tia,revisione,creato_il,opzioni_json FROM devices WHERE project_id=$p ORDER BY nome;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Genere comes back from its stored ToString() text through hw.NomeOppure, with
                // GenereDispositivo.Sconosciuto as the last argument. An empty opzioni_json
                // becomes null Opzioni through LeggiParametri.
                uscita.Add(new Dispositivo(
                    r.GetString(0), r.GetString(1), r.GetString(2),
                    this.hw.NomeOppure("devices.genere", r.GetString(3), GenereDispositivo.Sconosciuto),
                    r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7),
                    r.GetString(8), DateTimeOffset.Parse(r.GetString(9)), LeggiParametri(r.GetString(10))));
            }
            return uscita;
        }
    }

    /// <summary>
    /// Scrive il recapito di un dispositivo in un ambiente, o lo aggiorna
    /// se per quell'ambiente ce n'è già uno.
    /// </summary>
    public Recapito ImpostaRecapito(Recapito e)
    {
        lock (this.hw.Gate)
        {
            // This lookup runs inside the lock, and DispositivoPerId and Dispositivi take hw.Gate
            // again; a C# lock allows the same thread to re-enter it.
            var d = this.DispositivoPerId(e.DeviceId);
            // When no device has this id, Validazione.Recapito is not called and the endpoint row
            // is still written.
            if (d is not null)
            {
                var difetti = Validazione.Recapito(e, d);
                if (difetti.Count > 0) throw new ArgumentException(Spiega(difetti));
            }

            using var tx = this.hw.Begin();
            using var cmd = this.Cn.CreateCommand();
            cmd.Transaction = tx;
            // This is an upsert keyed on (device_id, ambiente), so there is one endpoint per
            // device and environment. On conflict, endpoint_id is not in the SET list, so the
            // first row's id stays, and RETURNING gives it back for the returned endpoint.
            cmd.CommandText = """
                INSERT INTO device_endpoint (endpoint_id, device_id, ambiente, host, porta, rack, slot, poll_ms, scaduto_ms, parametri_json)
                VALUES ($i,$d,$a,$h,$p,$r,$s,$pm,$sm,$par)
                ON CONFLICT(device_id, ambiente) DO UPDATE SET
                    host=$h, porta=$p, rack=$r, slot=$s, poll_ms=$pm, scaduto_ms=$sm, parametri_json=$par
                RETURNING endpoint_id;
                """;
            cmd.Parameters.AddWithValue("$par", ParametriJson(e.Parametri));
            cmd.Parameters.AddWithValue("$i", e.EndpointId);
            cmd.Parameters.AddWithValue("$d", e.DeviceId);
            // Ambiente is stored as its enum name; Recapiti turns it back through NomeOppure with
            // Ambiente.Offline as the last argument.
            cmd.Parameters.AddWithValue("$a", e.Ambiente.ToString());
            cmd.Parameters.AddWithValue("$h", e.Host);
            cmd.Parameters.AddWithValue("$p", e.Porta);
            cmd.Parameters.AddWithValue("$r", e.Rack);
            cmd.Parameters.AddWithValue("$s", e.Slot);
            cmd.Parameters.AddWithValue("$pm", e.PollMs);
            cmd.Parameters.AddWithValue("$sm", e.ScadutoDopoMs);
            var idSalvato = (string)cmd.ExecuteScalar()!;
            tx.Commit();
            return e with { EndpointId = idSalvato };
        }
    }

    /// <summary>
    /// Lists every environment endpoint of one device. The query has no ORDER BY, so callers should
    /// not rely on the row order. Parametri stored as "" reads back as null.
    /// </summary>
    public IReadOnlyList<Recapito> Recapiti(string deviceId)
    {
        lock (this.hw.Gate)
        {
            var uscita = new List<Recapito>();
            using var cmd = this.Cn.CreateCommand();
            cmd.CommandText = "SELECT endpoint_id,device_id,ambiente,host,porta,rack,slot,poll_ms,scaduto_ms,parametri_json FROM device_endpoint WHERE device_id=$d;";
            cmd.Parameters.AddWithValue("$d", deviceId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                uscita.Add(new Recapito(r.GetString(0), r.GetString(1),
                    this.hw.NomeOppure("device_endpoint.ambiente", r.GetString(2), Ambiente.Offline),
                    r.GetString(3), r.GetInt32(4), r.GetInt32(5), r.GetInt32(6),
                    r.GetInt32(7), r.GetInt32(8), LeggiParametri(r.GetString(9))));
            }
            return uscita;
        }
    }

    /// <summary>
    /// Finds the device's project with one scalar query, then reloads that project's device list
    /// and picks the match. An unknown id returns null without the second query.
    /// </summary>
    public Dispositivo? DispositivoPerId(string deviceId)
    {
        lock (this.hw.Gate)
        {
            using var cmd1 = this.Cn.CreateCommand();
            cmd1.CommandText = "SELECT project_id FROM devices WHERE device_id=$d;";
            cmd1.Parameters.AddWithValue("$d", deviceId);
            var progettoId = cmd1.ExecuteScalar() as string;
            if (progettoId is null) return null;
            return this.Dispositivi(progettoId).FirstOrDefault(d => d.DeviceId == deviceId);
        }
    }

    /// <summary>
    /// Adds a tag after Validazione.Tag has checked it against its project's devices, which are
    /// read here before the lock. The tag starts with superseded_by NULL, so Tag lists it at once.
    /// </summary>
    public Zalvoro.V2.Scada.Tag AggiungiTag(Zalvoro.V2.Scada.Tag t)
    {
        var esistenti = this.Dispositivi(t.ProjectId);
        var difetti = Validazione.Tag(t, esistenti);
        if (difetti.Count > 0) throw new ArgumentException(Spiega(difetti));

        lock (this.hw.Gate)
        {
            using var tx = this.hw.Begin();
            using var cmd = this.Cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO tags (tag_id, project_id, device_id, nome, tipo, unita, decimali, scala_json,
                                  origine, accesso, indirizzo, source_id, scaduto_ms, commento, revisione, superseded_by)
                VALUES ($i,$p,$d,$n,$t,$u,$dc,$s,$o,$a,$ind,$src,$sm,$c,$r,NULL);
                """;
            // Lega binds every column except superseded_by, which the SQL fixes to NULL.
            Lega(cmd, t);
            Esegui(cmd, $"un tag di nome '{t.Nome}' c'è già in questo progetto");
            tx.Commit();
            return t;
        }
    }

    /// <summary>
    /// I tag <b>del vocabolario</b> – quelli non superati. Un tag superato
    /// resta nel database ed è comunque raggiungibile con
    /// <c>TagPerId</c>.
    /// </summary>
    public IReadOnlyList<Zalvoro.V2.Scada.Tag> Tag(string projectId, string? deviceId = null)
    {
        lock (this.hw.Gate)
        {
            var uscita = new List<Zalvoro.V2.Scada.Tag>();
            using var cmd = this.Cn.CreateCommand();
            // Only rows with superseded_by NULL form the vocabulary. The device condition and its
            // $d parameter are added under the same deviceId test, so they always appear together.
            cmd.CommandText = "SELECT tag_id,project_id,device_id,nome,tipo,unita,decimali,scala_json,origine,accesso,indirizzo,source_id,scaduto_ms,commento,revisione,superseded_by FROM tags WHERE project_id=$p AND superseded_by IS NULL"
                + (deviceId is null ? "" : " AND device_id=$d") + " ORDER BY nome;";
            cmd.Parameters.AddWithValue("$p", projectId);
            if (deviceId is not null) cmd.Parameters.AddWithValue("$d", deviceId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) uscita.Add(this.LeggiTag(r));
            return uscita;
        }
    }

    /// <summary>Un tag per la sua identità <b>stabile</b> – quella
    /// che le rinominazioni non cambiano.</summary>
    public Zalvoro.V2.Scada.Tag? TagPerId(string tagId)
    {
        lock (this.hw.Gate)
        {
            using var cmd = this.Cn.CreateCommand();
            cmd.CommandText = "SELECT tag_id,project_id,device_id,nome,tipo,unita,decimali,scala_json,origine,accesso,indirizzo,source_id,scaduto_ms,commento,revisione,superseded_by FROM tags WHERE tag_id=$i;";
            cmd.Parameters.AddWithValue("$i", tagId);
            using var r = cmd.ExecuteReader();
            // Unlike Tag, this query has no superseded_by filter, so a superseded tag is still
            // found by its id; only the first row is read.
            return r.Read() ? this.LeggiTag(r) : null;
        }
    }

    /// <summary>
    /// Il tag col <b>nome</b> dato, senza badare a maiuscole e minuscole,
    /// tra quelli del vocabolario.
    /// </summary>
    public Zalvoro.V2.Scada.Tag? TagPerNome(string projectId, string nome)
        => this.Tag(projectId).FirstOrDefault(t => string.Equals(t.Nome, nome, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rinomina un tag: lo porta a <c>nomeNuovo</c>, riscrive nelle
    /// descrizioni dei suoi utilizzi ogni occorrenza del vecchio nome e
    /// annota la rinomina.
    /// </summary>
    public Rinomina Rinomina(string tagId, string nomeNuovo, string taskId, DateTimeOffset quando)
    {
        // The name is checked against Validazione.NomeAmmesso before the lock, so a bad name fails
        // without touching the database.
        if (!Zalvoro.V2.Scada.Validazione.NomeAmmesso.IsMatch(nomeNuovo))
            throw new ArgumentException($"'{nomeNuovo}' non è un nome ammesso: lettere, cifre e trattino basso, che comincia con una lettera.");

        lock (this.hw.Gate)
        {
            var t = this.TagPerId(tagId) ?? throw new ArgumentException($"Il tag '{tagId}' non esiste.");
            // The comparison is ordinal: the exact same name is refused, but a change of case
            // only, e.g. 'pompa1' to 'Pompa1', passes this check.
            if (string.Equals(t.Nome, nomeNuovo, StringComparison.Ordinal))
                throw new ArgumentException($"Il tag si chiama già '{nomeNuovo}'.");

            // One transaction covers the name, the usage texts and the rename record; if any step
            // throws, disposing the uncommitted transaction rolls back all three.
            using var tx = this.hw.Begin();

            // Se il nome nuovo è già di un tag di questo progetto, il
            // duplicato lo dice il vincolo UNIQUE, come in AggiungiTag.
            using var up = this.Cn.CreateCommand();
            up.Transaction = tx;
            up.CommandText = "UPDATE tags SET nome=$n WHERE tag_id=$i;";
            up.Parameters.AddWithValue("$n", nomeNuovo);
            up.Parameters.AddWithValue("$i", tagId);
            // This runs first, so a duplicate name stops the rename before any description is
            // rewritten.
            Esegui(up, $"un tag di nome '{nomeNuovo}' c'è già in questo progetto");

            // Le descrizioni scrivono il nome, non l'id: va riscritto il
            // nome dove compare.
            using var cmdUtilizzi = this.Cn.CreateCommand();
            cmdUtilizzi.Transaction = tx;
            // Only whole-name occurrences of the old name are swapped; with old 'T1' and new
            // 'T9', the description 'set T1 high' becomes 'set T9 high', while 'T10' stays.
            cmdUtilizzi.CommandText = "SELECT genere, oggetto_id, descrizione FROM tag_utilizzi WHERE tag_id=$i;";
            cmdUtilizzi.Parameters.AddWithValue("$i", tagId);
            var descrizioni = new List<(string G, string O, string D)>();
            using (var ru = cmdUtilizzi.ExecuteReader())
                while (ru.Read())
                    descrizioni.Add((ru.GetString(0), ru.GetString(1), ru.GetString(2)));
            var parola = new Regex($@"(?<!\w){Regex.Escape(t.Nome)}(?!\w)");
            foreach (var (g, o, testo) in descrizioni)
            {
                using var w = this.Cn.CreateCommand();
                w.Transaction = tx;
                w.CommandText = "UPDATE tag_utilizzi SET descrizione=$d WHERE tag_id=$i AND genere=$g AND oggetto_id=$o;";
                w.Parameters.AddWithValue("$d", parola.Replace(testo, _ => nomeNuovo));
                w.Parameters.AddWithValue("$i", tagId);
                w.Parameters.AddWithValue("$g", g);
                w.Parameters.AddWithValue("$o", o);
                w.ExecuteNonQuery();
            }

            using var cnt = this.Cn.CreateCommand();
            cnt.Transaction = tx;
            cnt.CommandText = "SELECT COUNT(*) FROM tag_utilizzi WHERE tag_id=$i;";
            cnt.Parameters.AddWithValue("$i", tagId);
            // Counts all usage rows of the tag, whether or not REPLACE changed their text; the
            // rename record stores this number as riferimenti.
            var aggiornati = Convert.ToInt32(cnt.ExecuteScalar() ?? 0);

            // The record keeps the stable tag id together with both names, so Rinomine can rebuild
            // the sequence of names the tag has had.
            var rn = new Rinomina(Guid.NewGuid().ToString("n"), tagId, t.Nome, nomeNuovo, aggiornati,
                taskId, quando);
            using var ins = this.Cn.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = """
                INSERT INTO tag_rinomine (rinomina_id, tag_id, nome_prima, nome_dopo, riferimenti, task_id, al)
                VALUES ($i,$t,$p,$d,$r,$k,$a);
                """;
            ins.Parameters.AddWithValue("$i", rn.RinominaId);
            ins.Parameters.AddWithValue("$t", rn.TagId);
            ins.Parameters.AddWithValue("$p", rn.NomePrima);
            ins.Parameters.AddWithValue("$d", rn.NomeDopo);
            ins.Parameters.AddWithValue("$r", rn.RiferimentiAggiornati);
            ins.Parameters.AddWithValue("$k", rn.TaskId);
            // Written in "O" format so that Rinomine can parse it back and order the rows by al.
            ins.Parameters.AddWithValue("$a", rn.Al.ToString("O"));
            ins.ExecuteNonQuery();

            tx.Commit();
            return rn;
        }
    }

    /// <summary>La coda di rinomine di un tag.</summary>
    public IReadOnlyList<Rinomina> Rinomine(string tagId)
    {
        lock (this.hw.Gate)
        {
            var uscita = new List<Rinomina>();
            using var cmd = this.Cn.CreateCommand();
            // Ordered by the stored al text; for "O" timestamps with the same offset, this matches
            // time order. Rows with other offsets are put in time order after reading.
            cmd.CommandText = "SELECT rinomina_id,tag_id,nome_prima,nome_dopo,riferimenti,task_id,al FROM tag_rinomine WHERE tag_id=$i ORDER BY al;";
            cmd.Parameters.AddWithValue("$i", tagId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                uscita.Add(new Rinomina(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    r.GetInt32(4), r.GetString(5), DateTimeOffset.Parse(r.GetString(6))));
            return uscita.OrderBy(x => x.Al).ToList();
        }
    }

    // ================================================================
    //  Utilizzi
    // ================================================================

    /// <summary>Registra – o aggiorna – che il tag è usato in un oggetto.</summary>
    public void RegistraUtilizzo(Utilizzo u)
    {
        lock (this.hw.Gate)
        {
            using var tx = this.hw.Begin();
            using var cmd = this.Cn.CreateCommand();
            cmd.Transaction = tx;
            // This is an upsert keyed on (tag_id, genere, oggetto_id): registering the same object
            // again only refreshes descrizione, so each use has at most one row.
            cmd.CommandText = """
                INSERT INTO tag_utilizzi (tag_id, genere, oggetto_id, descrizione) VALUES ($t,$g,$o,$d)
                ON CONFLICT(tag_id, genere, oggetto_id) DO UPDATE SET descrizione=$d;
                """;
            cmd.Parameters.AddWithValue("$t", u.TagId);
            cmd.Parameters.AddWithValue("$g", u.Genere.ToString());
            cmd.Parameters.AddWithValue("$o", u.OggettoId);
            cmd.Parameters.AddWithValue("$d", u.Descrizione);
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
    }

    /// <summary>Toglie un utilizzo che non c'è più.</summary>
    public void DimenticaUtilizzo(string tagId, GenereUtilizzo genere, string oggettoId)
    {
        lock (this.hw.Gate)
        {
            using var tx = this.hw.Begin();
            using var cmd = this.Cn.CreateCommand();
            cmd.Transaction = tx;
            // Deleting a use that isn't there affects no rows and throws nothing.
            cmd.CommandText = "DELETE FROM tag_utilizzi WHERE tag_id=$t AND genere=$g AND oggetto_id=$o;";
            cmd.Parameters.AddWithValue("$t", tagId);
            cmd.Parameters.AddWithValue("$g", genere.ToString());
            cmd.Parameters.AddWithValue("$o", oggettoId);
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
    }

    /// <summary>Gli utilizzi di un tag.</summary>
    public IReadOnlyList<Utilizzo> Utilizzi(string tagId)
    {
        lock (this.hw.Gate)
        {
            var uscita = new List<Utilizzo>();
            using var cmd = this.Cn.CreateCommand();
            // Ordered by genere, then oggetto_id; genere is read back through NomeOppure with
            // GenereUtilizzo.Task as the last argument.
            cmd.CommandText = "SELECT tag_id,genere,oggetto_id,descrizione FROM tag_utilizzi WHERE tag_id=$i ORDER BY genere, oggetto_id;";
            cmd.Parameters.AddWithValue("$i", tagId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                uscita.Add(new Utilizzo(r.GetString(0),
                    this.hw.NomeOppure("tag_utilizzi.genere", r.GetString(1), GenereUtilizzo.Task),
                    r.GetString(2), r.GetString(3)));
            return uscita;
        }
    }

    /// <summary>
    /// Tutti gli utilizzi di un progetto, raggruppati per tag. È la stessa
    /// tabella di <c>Utilizzi</c> letta in blocco, con una sola query
    /// invece di una per tag.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<Utilizzo>> UtilizziPerProgetto(string projectId)
    {
        lock (this.hw.Gate)
        {
            var uscita = new Dictionary<string, List<Utilizzo>>(StringComparer.Ordinal);
            using var cmd = this.Cn.CreateCommand();
            // The join to tags supplies the project filter. No superseded_by condition is applied,
            // so usages of superseded tags are included as well.
            cmd.CommandText = """
                SELECT u.tag_id, u.genere, u.oggetto_id, u.descrizione
                FROM tag_utilizzi u JOIN tags t ON t.tag_id = u.tag_id
                WHERE t.project_id = $p
                ORDER BY u.genere, u.oggetto_id;
                """;
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var tag = r.GetString(0);
                // Rows are grouped by tag id as they arrive. A tag with no usage gets no key at
                // all, and each list keeps the query's genere, oggetto_id order.
                if (!uscita.TryGetValue(tag, out var lista)) uscita[tag] = lista = new List<Utilizzo>();
                lista.Add(new Utilizzo(tag,
                    this.hw.NomeOppure("tag_utilizzi.genere", r.GetString(1), GenereUtilizzo.Task),
                    r.GetString(2), r.GetString(3)));
            }
            // Copied into a new dictionary so the values can be exposed as IReadOnlyList; the
            // ordinal comparer is kept.
            return uscita.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<Utilizzo>)kv.Value, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Elimina un tag solo se nessuno lo usa; altrimenti restituisce gli
    /// utilizzi che lo impediscono.
    /// </summary>
    public EsitoEliminazione EliminaTag(string tagId)
    {
        lock (this.hw.Gate)
        {
            // The usage check and the delete happen under one hold of hw.Gate, so no usage can be
            // registered through this store in between.
            var usi = this.Utilizzi(tagId);
            // A refusal returns the blocking usages instead of throwing, and nothing is deleted.
            if (usi.Count > 0) return new EsitoEliminazione(false, usi);

            using var tx = this.hw.Begin();
            using var cmd = this.Cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM tags WHERE tag_id=$i;";
            cmd.Parameters.AddWithValue("$i", tagId);
            cmd.ExecuteNonQuery();
            tx.Commit();
            return new EsitoEliminazione(true, Array.Empty<Utilizzo>());
        }
    }

    // ================================================================
    //  Una pagina PLC
    // ================================================================

    /// <summary>
    /// Registra una pagina PLC, e la fa succedere a quella che ha stesso
    /// dispositivo e stesso blocco. La precedente non si cancella: resta
    /// segnata come superata da questa.
    /// </summary>
    public SorgentePlc RegistraSorgente(SorgentePlc s)
    {
        lock (this.hw.Gate)
        {
            using var tx = this.hw.Begin();
            using var sup = this.Cn.CreateCommand();
            sup.Transaction = tx;
            // Marks the current page for the same device and block as superseded by the new id,
            // before the new page is inserted. Both steps share the transaction, so a failed
            // insert also undoes the mark. Example: block Main has live source A; registering B
            // sets A.superseded_by to B, and Sorgenti then lists only B.
            sup.CommandText = "UPDATE plc_sources SET superseded_by=$n WHERE device_id=$d AND blocco=$b AND superseded_by IS NULL;";
            sup.Parameters.AddWithValue("$n", s.SourceId);
            sup.Parameters.AddWithValue("$d", s.DeviceId);
            sup.Parameters.AddWithValue("$b", s.Blocco);
            sup.ExecuteNonQuery();

            using var cmd = this.Cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO plc_sources (source_id, project_id, device_id, blocco, tipo, linguaggio, numero,
                                         ritenzione, accesso, percorso_rel, sha256, stadio, revisione, aggiornato_il, superseded_by)
                VALUES ($i,$p,$d,$b,$t,$l,$n,$r,$a,$pr,$h,$s,$rev,$q,NULL);
                """;
            cmd.Parameters.AddWithValue("$i", s.SourceId);
            cmd.Parameters.AddWithValue("$p", s.ProjectId);
            cmd.Parameters.AddWithValue("$d", s.DeviceId);
            cmd.Parameters.AddWithValue("$b", s.Blocco);
            cmd.Parameters.AddWithValue("$t", s.Tipo.ToString());
            cmd.Parameters.AddWithValue("$l", s.Linguaggio);
            // Numero is optional; null becomes DBNull, so the column stores SQL NULL, which
            // Sorgenti reads back as null.
            cmd.Parameters.AddWithValue("$n", (object?)s.Numero ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$r", s.Ritenzione.ToString());
            cmd.Parameters.AddWithValue("$a", s.Accesso.ToString());
            cmd.Parameters.AddWithValue("$pr", s.PercorsoRelativo);
            cmd.Parameters.AddWithValue("$h", s.Sha256);
            cmd.Parameters.AddWithValue("$s", s.Stadio);
            cmd.Parameters.AddWithValue("$rev", s.Revisione);
            cmd.Parameters.AddWithValue("$q", s.AggiornatoIl.ToString("O"));
            cmd.ExecuteNonQuery();
            tx.Commit();
            return s;
        }
    }

    /// <summary>Le pagine PLC registrate – solo le ultime di ogni blocco.</summary>
    public IReadOnlyList<SorgentePlc> Sorgenti(string projectId, string? deviceId = null)
    {
        lock (this.hw.Gate)
        {
            var uscita = new List<SorgentePlc>();
            using var cmd = this.Cn.CreateCommand();
            // Only pages with superseded_by NULL are returned; pages registered through
            // RegistraSorgente leave at most one such row per device and block.
            cmd.CommandText = "SELECT source_id,project_id,device_id,blocco,tipo,linguaggio,numero,ritenzione,accesso,percorso_rel,sha256,stadio,revisione,aggiornato_il,superseded_by FROM plc_sources WHERE project_id=$p AND superseded_by IS NULL"
                + (deviceId is null ? "" : " AND device_id=$d") + " ORDER BY blocco;";
            cmd.Parameters.AddWithValue("$p", projectId);
            if (deviceId is not null) cmd.Parameters.AddWithValue("$d", deviceId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                uscita.Add(new SorgentePlc(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    this.hw.NomeOppure("plc_sources.tipo", r.GetString(4), TipoBlocco.PlcProgram), r.GetString(5),
                    r.IsDBNull(6) ? null : r.GetInt32(6),
                    this.hw.NomeOppure("plc_sources.ritenzione", r.GetString(7), Ritenzione.Nessuna),
                    this.hw.NomeOppure("plc_sources.accesso", r.GetString(8), AccessoBlocco.Sconosciuto),
                    r.GetString(9), r.GetString(10), r.GetString(11), r.GetString(12),
                    DateTimeOffset.Parse(r.GetString(13)), r.IsDBNull(14) ? null : r.GetString(14)));
            return uscita;
        }
    }

    // ================================================================
    //  Lettura
    // ================================================================

    /// <summary>Un tag dalla riga corrente del lettore.</summary>
    private Zalvoro.V2.Scada.Tag LeggiTag(SqliteDataReader r)
        => new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
            r.GetString(5), r.GetInt32(6),
            r.IsDBNull(7) ? null : System.Text.Json.JsonSerializer.Deserialize<Scala>(r.GetString(7)),
            this.hw.NomeOppure("tags.origine", r.GetString(8), OrigineTag.Calcolata),
            this.hw.NomeOppure("tags.accesso", r.GetString(9), AccessoTag.Lettura),
            r.GetString(10),
            r.IsDBNull(11) ? null : r.GetString(11),
            r.GetInt32(12), r.GetString(13), r.GetString(14),
            r.IsDBNull(15) ? null : r.GetString(15));

    /// <summary>
    /// Binds the tag's fields to the parameter names of AggiungiTag's INSERT. Scala goes in as JSON
    /// and SourceId as NULL when absent, matching the IsDBNull checks in LeggiTag.
    /// </summary>
    private static void Lega(SqliteCommand cmd, Zalvoro.V2.Scada.Tag t)
    {
        cmd.Parameters.AddWithValue("$i", t.TagId);
        cmd.Parameters.AddWithValue("$p", t.ProjectId);
        cmd.Parameters.AddWithValue("$d", t.DeviceId);
        cmd.Parameters.AddWithValue("$n", t.Nome);
        cmd.Parameters.AddWithValue("$t", t.Tipo);
        cmd.Parameters.AddWithValue("$u", t.Unita);
        cmd.Parameters.AddWithValue("$dc", t.Decimali);
        // A null Scala becomes DBNull, so LeggiTag returns null for it instead of deserializing.
        cmd.Parameters.AddWithValue("$s", (object?)(t.Scala is null ? null : System.Text.Json.JsonSerializer.Serialize(t.Scala)) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$o", t.Origine.ToString());
        cmd.Parameters.AddWithValue("$a", t.Accesso.ToString());
        cmd.Parameters.AddWithValue("$ind", t.Indirizzo);
        cmd.Parameters.AddWithValue("$src", (object?)t.SourceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sm", t.ScadutoDopoMs);
        cmd.Parameters.AddWithValue("$c", t.Commento);
        cmd.Parameters.AddWithValue("$r", t.Revisione);
    }

    /// <summary>Esegue il comando; una violazione di vincolo diventa
    /// un <see cref="ArgumentException"/> col messaggio dato.</summary>
    private static void Esegui(SqliteCommand cmd, string seDuplicato)
    {
        // SQLite reports constraint violations with result code 19. Only those are rewrapped,
        // keeping the SqliteException as the inner exception; other errors pass through unchanged.
        try { cmd.ExecuteNonQuery(); }
        catch (SqliteException e) when (e.SqliteErrorCode == 19)
        {
            throw new ArgumentException(seDuplicato + ".", e);
        }
    }

    /// <summary>
    /// Formats each defect as '[Campo] Motivo' and joins them with spaces, e.g. '[nome] vuoto
    /// [driver] mancante'.
    /// </summary>
    private static string Spiega(IReadOnlyList<Difetto> difetti)
        => string.Join(" ", difetti.Select(d => $"[{d.Campo}] {d.Motivo}"));

    /// <summary>
    /// A null or empty map is stored as an empty string. Any other map is serialized with its keys
    /// in ordinal order, so the same map always gives the same text: {"b":"2","a":"1"} becomes
    /// {"a":"1","b":"2"}.
    /// </summary>
    private static string ParametriJson(IReadOnlyDictionary<string, string>? p)
        => p is { Count: > 0 }
            ? System.Text.Json.JsonSerializer.Serialize(new SortedDictionary<string, string>(
                p.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal), StringComparer.Ordinal))
            : "";

    /// <summary>
    /// Blank text comes back as null, so an empty map written by ParametriJson reads back as null,
    /// not as an empty dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? LeggiParametri(string json)
        => string.IsNullOrWhiteSpace(json) ? null
            : System.Text.Json.JsonSerializer.Deserialize<SortedDictionary<string, string>>(json);
}
