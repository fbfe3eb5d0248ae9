/*
 * Keeps a SCADA project's devices, per-environment endpoints, tags, tag usages, tag renames and
 * PLC block sources in SQLite tables, using the connection of a shared ZalvoroStore. Every public
 * method that touches the database takes the store's Gate lock. Each write runs in a transaction
 * from store.Begin that is committed only after its last statement, so an exception leaves the
 * transaction uncommitted when its using scope disposes it. Several methods call other public
 * methods while they hold the lock, which works because a C# lock can be re-entered by the same
 * thread. Enums are stored by member name, dates as round-trip text, and free parameters as JSON
 * with sorted keys.
 */
namespace Zalvoro.V2.Engine;

using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Scada;

/// <summary>
/// L'archivio del progetto SCADA: i dispositivi, i recapiti per ambiente, i tag e i loro utilizzi, i blocchi PLC e
/// le rinomine.
///
/// Tutto in SQLite: le date si scrivono ISO-8601 con l'offset (round-trip esatto), i valori liberi in JSON.
/// I blocchi PLC sostituiti restano nel registro, segnati come sostituiti.
/// </summary>
public sealed class ProgettoScadaStore
{
    /// <summary>
    /// The connection, the Gate lock and transaction creation all come from this shared store.
    /// Holding Gate is what stops this class's commands from interleaving on the one connection.
    /// </summary>
    private readonly ZalvoroStore store;

    public ProgettoScadaStore(ZalvoroStore store) { this.store = store; }

    private SqliteConnection Cn => this.store.Connection;

    // ---------------------------------------------------------------------------------------
    // i dispositivi
    // ---------------------------------------------------------------------------------------

    /// <summary>Aggiunge un dispositivo al progetto: la sua identità (chiave TIA e numeri) e il driver
    /// che parla. Un nome già usato nello stesso progetto si rifiuta.</summary>
    public Dispositivo AggiungiDispositivo(Dispositivo d)
    {
        // Validation runs before the lock is taken. Any defect aborts the call with all defects
        // listed in one message built by Spiega, and nothing is written.
        var difetti = Validazione.Dispositivo(d);
        if (difetti.Count > 0) throw new ArgumentException(Spiega(difetti));
        lock (this.store.Gate)
        {
            using var tx = this.store.Begin();
            using var cmd = this.Cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO devices (device_id, project_id, nome, genere, driver, articolo, firmware, chiave_tia, revisione, creato_il, opzioni_json)
                VALUES ($i,$p,$n,$g,$d,$a,$f,$t,$r,$c,$o);
                """;
            // Parameters are bound by name, so these calls need not follow the VALUES order.
            // Opzioni becomes sorted JSON, or an empty string when it is null or empty.
            cmd.Parameters.AddWithValue("$o", ParametriJson(d.Opzioni));
            cmd.Parameters.AddWithValue("$i", d.DeviceId);
            cmd.Parameters.AddWithValue("$p", d.ProjectId);
            cmd.Parameters.AddWithValue("$n", d.Nome);
            // The enum is stored by member name and read back with Enum.Parse, so renaming a
            // GenereDispositivo member makes existing rows unreadable.
            cmd.Parameters.AddWithValue("$g", d.Genere.ToString());
            cmd.Parameters.AddWithValue("$d", d.Driver);
            cmd.Parameters.AddWithValue("$a", d.Articolo);
            cmd.Parameters.AddWithValue("$f", d.Firmware);
            cmd.Parameters.AddWithValue("$t", d.ChiaveTia);
            cmd.Parameters.AddWithValue("$r", d.Revisione);
            // "O" writes the round-trip form with its offset, which DateTimeOffset.Parse in
            // Dispositivi turns back into the same instant and offset.
            cmd.Parameters.AddWithValue("$c", d.CreatoIl.ToString("O"));
            // A constraint violation here, such as a name already taken, becomes an
            // ArgumentException. The transaction is then disposed without Commit, so no row
            // remains.
            Esegui(cmd, $"un dispositivo di nome '{d.Nome}' c'è già in questo progetto");
            tx.Commit();
            return d;
        }
    }

    public IReadOnlyList<Dispositivo> Dispositivi(string projectId)
    {
        lock (this.store.Gate)
        {
            var lista = new List<Dispositivo>();
            using var cmd = this.Cn.CreateCommand();
            cmd.CommandText = """
                SELECT device_id,project_id,nome,genere,driver,articolo,firmware,chiave_tia,revisione,creato_il,opzioni_json
                FROM devices WHERE project_id=$p ORDER BY nome;
                """;
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            // Columns are read by position, so the SELECT list above must stay in step with the
            // constructor arguments. Rows come out sorted by name.
            while (r.Read())
                lista.Add(new Dispositivo(r.GetString(0), r.GetString(1), r.GetString(2),
                    Enum.Parse<GenereDispositivo>(r.GetString(3)), r.GetString(4), r.GetString(5),
                    r.GetString(6), r.GetString(7), r.GetString(8),
                    DateTimeOffset.Parse(r.GetString(9)), LeggiParametri(r.GetString(10))));
            return lista;
        }
    }

    // ---------------------------------------------------------------------------------------
    // i recapiti (uno per ambiente)
    // ---------------------------------------------------------------------------------------

    public Recapito ImpostaRecapito(Recapito e)
    {
        lock (this.store.Gate)
        {
            // The device lookup re-enters the lock already held. When no device has this id,
            // validation is skipped and the insert still runs.
            var dispositivo = this.DispositivoPerId(e.DeviceId);
            if (dispositivo is not null)
            {
                var difetti = Validazione.Recapito(e, dispositivo);
                if (difetti.Count > 0) throw new ArgumentException(Spiega(difetti));
            }
            using var tx = this.store.Begin();
            using var cmd = this.Cn.CreateCommand();
            cmd.Transaction = tx;
            // This is an upsert on (device_id, ambiente), which SQLite accepts only if those two
            // columns carry a unique index or constraint. A second save for the same device and
            // environment overwrites the connection settings but keeps the endpoint_id stored
            // first. For example, if a pair is saved with id A and later with id B, both the row
            // and the returned record keep A.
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
            cmd.Parameters.AddWithValue("$a", e.Ambiente.ToString());
            cmd.Parameters.AddWithValue("$h", e.Host);
            cmd.Parameters.AddWithValue("$p", e.Porta);
            cmd.Parameters.AddWithValue("$r", e.Rack);
            cmd.Parameters.AddWithValue("$s", e.Slot);
            cmd.Parameters.AddWithValue("$pm", e.PollMs);
            cmd.Parameters.AddWithValue("$sm", e.ScadutoDopoMs);
            // RETURNING yields the stored id for both the inserted and the updated row, so
            // ExecuteScalar always has a value to return.
            var idSalvato = (string)cmd.ExecuteScalar()!;
            tx.Commit();
            // The caller's record is copied with the stored id, which can differ from the id
            // passed in.
            return e with { EndpointId = idSalvato };
        }
    }

    public IReadOnlyList<Recapito> Recapiti(string deviceId)
    {
        lock (this.store.Gate)
        {
            var lista = new List<Recapito>();
            using var cmd = this.Cn.CreateCommand();
            // There is no ORDER BY, so endpoints come back in whatever order SQLite produces.
            cmd.CommandText = """
                SELECT endpoint_id,device_id,ambiente,host,porta,rack,slot,poll_ms,scaduto_ms,parametri_json
                FROM device_endpoint WHERE device_id=$d;
                """;
            cmd.Parameters.AddWithValue("$d", deviceId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add(new Recapito(r.GetString(0), r.GetString(1), Enum.Parse<Ambiente>(r.GetString(2)),
                    r.GetString(3), r.GetInt32(4), r.GetInt32(5), r.GetInt32(6), r.GetInt32(7), r.GetInt32(8),
                    LeggiParametri(r.GetString(9))));
            return lista;
        }
    }

    public Dispositivo? DispositivoPerId(string deviceId)
    {
        lock (this.store.Gate)
        {
            string? projectId;
            using (var cmd = this.Cn.CreateCommand())
            {
                // This works in two steps: find the device's project, then load all of that
                // project's devices and pick this one, reusing Dispositivi's row mapping. It
                // returns null when no device row has this id.
                cmd.CommandText = "SELECT project_id FROM devices WHERE device_id=$d;";
                cmd.Parameters.AddWithValue("$d", deviceId);
                projectId = cmd.ExecuteScalar() as string;
            }
            return projectId is null ? null : this.Dispositivi(projectId).FirstOrDefault(d => d.DeviceId == deviceId);
        }
    }

    // ---------------------------------------------------------------------------------------
    // i tag
    // ---------------------------------------------------------------------------------------

    /// <summary>Registra un tag nel registro: il nome è unico nel progetto, la scala è legata all'origine,
    /// l'accesso è quello reale del punto dell'impianto.</summary>
    public Tag AggiungiTag(Tag t)
    {
        // The device list used for validation is read by Dispositivi under its own lock. That lock
        // is released before the insert takes it again.
        var difetti = Validazione.Tag(t, this.Dispositivi(t.ProjectId));
        if (difetti.Count > 0) throw new ArgumentException(Spiega(difetti));
        lock (this.store.Gate)
        {
            using var tx = this.store.Begin();
            using var cmd = this.Cn.CreateCommand();
            cmd.Transaction = tx;
            // superseded_by is written as a literal NULL, so a new tag always starts live. Lega
            // binds every other name in VALUES.
            cmd.CommandText = """
                INSERT INTO tags (tag_id, project_id, device_id, nome, tipo, unita, decimali, scala_json,
                                  origine, accesso, indirizzo, source_id, scaduto_ms, commento, revisione, superseded_by)
                VALUES ($i,$p,$d,$n,$t,$u,$dc,$s,$o,$a,$ind,$src,$sm,$c,$r,NULL);
                """;
            Lega(cmd, t);
            Esegui(cmd, $"un tag di nome '{t.Nome}' c'è già in questo progetto");
            tx.Commit();
            return t;
        }
    }

    /// <summary>I tag del progetto, obsoleti esclusi.</summary>
    public IReadOnlyList<Tag> Tag(string projectId, string? deviceId = null)
    {
        lock (this.store.Gate)
        {
            var lista = new List<Tag>();
            using var cmd = this.Cn.CreateCommand();
            // Only live tags are returned, those whose superseded_by is NULL. The device filter
            // and its $d parameter are added together, and only when deviceId is given.
            cmd.CommandText = "SELECT tag_id,project_id,device_id,nome,tipo,unita,decimali,scala_json,origine,accesso,"
                + "indirizzo,source_id,scaduto_ms,commento,revisione,superseded_by FROM tags WHERE project_id=$p AND superseded_by IS NULL"
                + (deviceId is null ? "" : " AND device_id=$d") + " ORDER BY nome;";
            cmd.Parameters.AddWithValue("$p", projectId);
            if (deviceId is not null) cmd.Parameters.AddWithValue("$d", deviceId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(LeggiTag(r));
            return lista;
        }
    }

    public Tag? TagPerId(string tagId)
    {
        lock (this.store.Gate)
        {
            using var cmd = this.Cn.CreateCommand();
            // Unlike Tag, this query has no superseded_by filter, so a superseded tag is still
            // found by its id.
            cmd.CommandText = "SELECT tag_id,project_id,device_id,nome,tipo,unita,decimali,scala_json,origine,accesso,"
                + "indirizzo,source_id,scaduto_ms,commento,revisione,superseded_by FROM tags WHERE tag_id=$i;";
            cmd.Parameters.AddWithValue("$i", tagId);
            using var r = cmd.ExecuteReader();
            return r.Read() ? LeggiTag(r) : null;
        }
    }

    /// <summary>Il tag col nome dato tra i vivi del progetto, senza badare a maiuscole e minuscole.</summary>
    public Tag? TagPerNome(string projectId, string nome) =>
        this.Tag(projectId).FirstOrDefault(t => string.Equals(t.Nome, nome, StringComparison.OrdinalIgnoreCase));

    // ---------------------------------------------------------------------------------------
    // le rinomine
    // ---------------------------------------------------------------------------------------

    /// <summary>
    /// Rinomina un tag: il nome cambia nel registro, le descrizioni degli utilizzi seguono il nuovo nome
    /// nella stessa transazione, e la rinomina si annota in una riga: prima, dopo, quanti riferimenti,
    /// il task, quando.
    /// </summary>
    public Rinomina Rinomina(string tagId, string nomeNuovo, string taskId, DateTimeOffset quando)
    {
        // The name rule is checked before any database access, so a name that is not allowed fails
        // without touching the tables.
        if (!Validazione.NomeAmmesso.IsMatch(nomeNuovo))
            throw new ArgumentException($"'{nomeNuovo}' non è un nome ammesso: lettere, cifre e trattino basso, "
                + "che comincia con una lettera.");
        lock (this.store.Gate)
        {
            // TagPerId does not skip superseded tags, so a superseded tag can be renamed as well.
            var tag = this.TagPerId(tagId) ?? throw new ArgumentException($"Il tag '{tagId}' non esiste.");
            // The comparison is ordinal, so a change of case alone, such as Pump to pump, goes
            // ahead as a rename.
            if (string.Equals(tag.Nome, nomeNuovo, StringComparison.Ordinal))
                throw new ArgumentException($"Il tag si chiama già '{nomeNuovo}'.");
            using var tx = this.store.Begin();
            using (var cmd = this.Cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE tags SET nome=$n WHERE tag_id=$i;";
                cmd.Parameters.AddWithValue("$n", nomeNuovo);
                cmd.Parameters.AddWithValue("$i", tagId);
                // If the new name collides, Esegui throws and tx is disposed uncommitted, so
                // neither the name nor the usage descriptions change.
                Esegui(cmd, $"un tag di nome '{nomeNuovo}' c'è già in questo progetto");
            }
            // Le descrizioni del registro degli utilizzi si riscrivono col nuovo nome.
            using (var cmd = this.Cn.CreateCommand())
            {
                cmd.Transaction = tx;
                // REPLACE swaps every occurrence of the old name as a substring, not only as a
                // whole word. Renaming P1 to P2 turns the description "P1 e P10" into "P2 e P20".
                cmd.CommandText = "UPDATE tag_utilizzi SET descrizione = REPLACE(descrizione, $vecchio, $nuovo) "
                    + "WHERE tag_id=$i;";
                cmd.Parameters.AddWithValue("$vecchio", tag.Nome);
                cmd.Parameters.AddWithValue("$nuovo", nomeNuovo);
                cmd.Parameters.AddWithValue("$i", tagId);
                cmd.ExecuteNonQuery();
            }
            int riferimenti;
            using (var cmd = this.Cn.CreateCommand())
            {
                cmd.Transaction = tx;
                // This counts every usage row of the tag, whether or not its description contained
                // the old name. COUNT comes back as a 64-bit integer, which Convert.ToInt32
                // narrows.
                cmd.CommandText = "SELECT COUNT(*) FROM tag_utilizzi WHERE tag_id=$i;";
                cmd.Parameters.AddWithValue("$i", tagId);
                riferimenti = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }

            // The id is a new Guid in "n" form, 32 hex digits without hyphens. NomePrima is the
            // name read before the update.
            var riga = new Rinomina(Guid.NewGuid().ToString("n"), tagId, tag.Nome, nomeNuovo,
                riferimenti, taskId, quando);
            using (var cmd = this.Cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO tag_rinomine (rinomina_id, tag_id, nome_prima, nome_dopo, riferimenti, task_id, al)
                    VALUES ($i,$t,$p,$d,$r,$k,$a);
                    """;
                cmd.Parameters.AddWithValue("$i", riga.RinominaId);
                cmd.Parameters.AddWithValue("$t", riga.TagId);
                cmd.Parameters.AddWithValue("$p", riga.NomePrima);
                cmd.Parameters.AddWithValue("$d", riga.NomeDopo);
                cmd.Parameters.AddWithValue("$r", riga.RiferimentiAggiornati);
                cmd.Parameters.AddWithValue("$k", riga.TaskId);
                cmd.Parameters.AddWithValue("$a", riga.Al.ToString("O"));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return riga;
        }
    }

    /// <summary>Le rinomine di un tag, dalla prima all'ultima.</summary>
    public IReadOnlyList<Rinomina> Rinomine(string tagId)
    {
        lock (this.store.Gate)
        {
            var lista = new List<Rinomina>();
            using var cmd = this.Cn.CreateCommand();
            cmd.CommandText = "SELECT rinomina_id,tag_id,nome_prima,nome_dopo,riferimenti,task_id,al "
                + "FROM tag_rinomine WHERE tag_id=$i ORDER BY al;";
            cmd.Parameters.AddWithValue("$i", tagId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add(new Rinomina(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    r.GetInt32(4), r.GetString(5), DateTimeOffset.Parse(r.GetString(6))));
            // The SQL orders by the stored text. The list is then sorted again by DateTimeOffset,
            // which compares instants. On the same day, 10:00+02:00 sorts after 09:00+00:00 as
            // text but is earlier in time, so the second sort puts it first.
            return lista.OrderBy(x => x.Al).ToList();
        }
    }

    // ---------------------------------------------------------------------------------------
    // le utilizzazioni
    // ---------------------------------------------------------------------------------------

    /// <summary>Registra che un oggetto cita un tag (idempotente: registrarlo di nuovo aggiorna la
    /// descrizione).</summary>
    public void RegistraUtilizzo(Utilizzo u)
    {
        lock (this.store.Gate)
        {
            using var tx = this.store.Begin();
            using var cmd = this.Cn.CreateCommand();
            cmd.Transaction = tx;
            // This is an upsert on (tag_id, genere, oggetto_id). Registering the same object again
            // only replaces the description, so there is at most one row per tag, kind and object.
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

    /// <summary>Si dimentica la citazione di un oggetto che non c'è più.</summary>
    public void DimenticaUtilizzo(string tagId, GenereUtilizzo genere, string oggettoId)
    {
        lock (this.store.Gate)
        {
            using var tx = this.store.Begin();
            using var cmd = this.Cn.CreateCommand();
            cmd.Transaction = tx;
            // Deleting a usage that is not there affects no rows and raises nothing.
            cmd.CommandText = "DELETE FROM tag_utilizzi WHERE tag_id=$t AND genere=$g AND oggetto_id=$o;";
            cmd.Parameters.AddWithValue("$t", tagId);
            cmd.Parameters.AddWithValue("$g", genere.ToString());
            cmd.Parameters.AddWithValue("$o", oggettoId);
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
    }

    /// <summary>Le citazioni di un tag, una per oggetto, ordinate per genere e oggetto.</summary>
    public IReadOnlyList<Utilizzo> Utilizzi(string tagId)
    {
        lock (this.store.Gate)
        {
            var lista = new List<Utilizzo>();
            using var cmd = this.Cn.CreateCommand();
            // genere is ordered as stored text, so usages sort by enum member name, not by enum
            // value.
            cmd.CommandText = "SELECT tag_id,genere,oggetto_id,descrizione FROM tag_utilizzi WHERE tag_id=$i "
                + "ORDER BY genere, oggetto_id;";
            cmd.Parameters.AddWithValue("$i", tagId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add(new Utilizzo(r.GetString(0), Enum.Parse<GenereUtilizzo>(r.GetString(1)),
                    r.GetString(2), r.GetString(3)));
            return lista;
        }
    }

    /// <summary>
    /// Si cancella un tag dal registro. No, se lo cita ancora qualcosa: la risposta dice chi.
    /// </summary>
    public EsitoEliminazione EliminaTag(string tagId)
    {
        lock (this.store.Gate)
        {
            // Utilizzi re-enters the lock already held, so no other locked call can add a usage
            // between this check and the delete.
            var usi = this.Utilizzi(tagId);
            if (usi.Count > 0) return new EsitoEliminazione(false, usi);
            using var tx = this.store.Begin();
            using var cmd = this.Cn.CreateCommand();
            cmd.Transaction = tx;
            // The affected-row count is not read, so an unknown tagId also reports success with an
            // empty usage list.
            cmd.CommandText = "DELETE FROM tags WHERE tag_id=$i;";
            cmd.Parameters.AddWithValue("$i", tagId);
            cmd.ExecuteNonQuery();
            tx.Commit();
            return new EsitoEliminazione(true, Array.Empty<Utilizzo>());
        }
    }

    // ---------------------------------------------------------------------------------------
    // i blocchi PLC (le sorgenti)
    // ---------------------------------------------------------------------------------------

    /// <summary>Registra un blocco PLC: la copia locale e il suo hash. Se il blocco c'era già, il nuovo
    /// lo sostituisce: la vecchia riga resta, segnata come sostituita.</summary>
    public SorgentePlc RegistraSorgente(SorgentePlc s)
    {
        lock (this.store.Gate)
        {
            using var tx = this.store.Begin();
            using (var cmd = this.Cn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The live row for this device and block is marked as superseded by the new id
                // before the insert. If this ran after the insert, the same WHERE would also match
                // the new row and mark it as superseded by itself.
                cmd.CommandText = """
                    UPDATE plc_sources SET superseded_by=$n WHERE device_id=$d AND blocco=$b AND superseded_by IS NULL;
                    """;
                cmd.Parameters.AddWithValue("$n", s.SourceId);
                cmd.Parameters.AddWithValue("$d", s.DeviceId);
                cmd.Parameters.AddWithValue("$b", s.Blocco);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = this.Cn.CreateCommand())
            {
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
                // A missing block number is stored as SQL NULL, which Sorgenti maps back to null
                // through IsDBNull.
                cmd.Parameters.AddWithValue("$n", (object?)s.Numero ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$r", s.Ritenzione.ToString());
                cmd.Parameters.AddWithValue("$a", s.Accesso.ToString());
                cmd.Parameters.AddWithValue("$pr", s.PercorsoRelativo);
                cmd.Parameters.AddWithValue("$h", s.Sha256);
                cmd.Parameters.AddWithValue("$s", s.Stadio);
                cmd.Parameters.AddWithValue("$rev", s.Revisione);
                cmd.Parameters.AddWithValue("$q", s.AggiornatoIl.ToString("O"));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return s;
        }
    }

    public IReadOnlyList<SorgentePlc> Sorgenti(string projectId, string? deviceId = null)
    {
        lock (this.store.Gate)
        {
            var lista = new List<SorgentePlc>();
            using var cmd = this.Cn.CreateCommand();
            // Only live blocks are returned, sorted by block name. The device filter is appended
            // together with its $d parameter, and only when deviceId is given.
            cmd.CommandText = "SELECT source_id,project_id,device_id,blocco,tipo,linguaggio,numero,ritenzione,accesso,"
                + "percorso_rel,sha256,stadio,revisione,aggiornato_il,superseded_by FROM plc_sources WHERE project_id=$p "
                + "AND superseded_by IS NULL" + (deviceId is null ? "" : " AND device_id=$d") + " ORDER BY blocco;";
            cmd.Parameters.AddWithValue("$p", projectId);
            if (deviceId is not null) cmd.Parameters.AddWithValue("$d", deviceId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add(new SorgentePlc(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    Enum.Parse<TipoBlocco>(r.GetString(4)), r.GetString(5), r.IsDBNull(6) ? null : r.GetInt32(6),
                    Enum.Parse<Ritenzione>(r.GetString(7)), Enum.Parse<AccessoBlocco>(r.GetString(8)),
                    r.GetString(9), r.GetString(10), r.GetString(11), r.GetString(12),
                    DateTimeOffset.Parse(r.GetString(13)), r.IsDBNull(14) ? null : r.GetString(14)));
            return lista;
        }
    }

    // ---------------------------------------------------------------------------------------
    // servizi di riga
    // ---------------------------------------------------------------------------------------

    private static void Lega(SqliteCommand cmd, Tag t)
    {
        // These names must match the VALUES list in AggiungiTag. superseded_by is not bound
        // because the INSERT writes NULL for it directly.
        cmd.Parameters.AddWithValue("$i", t.TagId);
        cmd.Parameters.AddWithValue("$p", t.ProjectId);
        cmd.Parameters.AddWithValue("$d", t.DeviceId);
        cmd.Parameters.AddWithValue("$n", t.Nome);
        cmd.Parameters.AddWithValue("$t", t.Tipo);
        cmd.Parameters.AddWithValue("$u", t.Unita);
        cmd.Parameters.AddWithValue("$dc", t.Decimali);
        // A missing scale is stored as SQL NULL rather than as JSON null text, and LeggiTag maps
        // NULL back to null.
        cmd.Parameters.AddWithValue("$s", t.Scala is null ? DBNull.Value : JsonSerializer.Serialize(t.Scala));
        cmd.Parameters.AddWithValue("$o", t.Origine.ToString());
        cmd.Parameters.AddWithValue("$a", t.Accesso.ToString());
        cmd.Parameters.AddWithValue("$ind", t.Indirizzo);
        cmd.Parameters.AddWithValue("$src", (object?)t.SourceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sm", t.ScadutoDopoMs);
        cmd.Parameters.AddWithValue("$c", t.Commento);
        cmd.Parameters.AddWithValue("$r", t.Revisione);
    }

    /// <summary>
    /// Columns are read by position, so each SELECT that feeds this method, in Tag and TagPerId,
    /// must keep the same sixteen columns in the same order.
    /// </summary>
    private static Tag LeggiTag(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
        r.GetInt32(6), r.IsDBNull(7) ? null : JsonSerializer.Deserialize<Scala>(r.GetString(7))!,
        Enum.Parse<OrigineTag>(r.GetString(8)), Enum.Parse<AccessoTag>(r.GetString(9)), r.GetString(10),
        r.IsDBNull(11) ? null : r.GetString(11), r.GetInt32(12), r.GetString(13), r.GetString(14),
        r.IsDBNull(15) ? null : r.GetString(15));

    /// <summary>Esegue un comando mappando la violazione di un vincolo (nome già usato) in un errore di comando.</summary>
    private static void Esegui(SqliteCommand cmd, string seDuplicato)
    {
        // Error code 19 is SQLite's constraint-violation code. Any failed constraint on the
        // command therefore becomes an ArgumentException carrying the given text plus a full stop,
        // with the SqliteException kept as its inner exception. Other errors pass through
        // unchanged.
        try { cmd.ExecuteNonQuery(); }
        catch (SqliteException e) when (e.SqliteErrorCode == 19)
        {
            throw new ArgumentException(seDuplicato + ".", e);
        }
    }

    /// <summary>
    /// Each defect becomes "[Campo] Motivo", and the defects are joined by single spaces. Two
    /// defects give "[A] first reason [B] second reason".
    /// </summary>
    private static string Spiega(IReadOnlyList<Difetto> difetti) =>
        string.Join(" ", difetti.Select(d => $"[{d.Campo}] {d.Motivo}"));

    /// <summary>
    /// Null or empty input gives an empty string, not "{}". Keys are copied into an ordinal
    /// SortedDictionary, so the same pairs always serialise in the same order. For example, {b:"1",
    /// a:"2"} is written as {"a":"2","b":"1"}.
    /// </summary>
    private static string ParametriJson(IReadOnlyDictionary<string, string>? p) =>
        p is null || p.Count == 0 ? "" : JsonSerializer.Serialize(new SortedDictionary<string, string>(
            p.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal), StringComparer.Ordinal));

    /// <summary>
    /// Empty or whitespace text reads back as null, so a dictionary saved empty comes back as null
    /// rather than as an empty dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? LeggiParametri(string json) =>
        string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<SortedDictionary<string, string>>(json);
}
