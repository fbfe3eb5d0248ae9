/*
 * Stores a synoptic display in SQLite: pages per project, symbol objects placed on pages, bindings
 * from symbol ports to tags, and per-language label texts. All reads and writes go through the
 * shared ZalvoroStore connection under its Gate lock, and each write runs in a transaction from
 * that store. Collega checks each binding against the Simboli catalogue and the tag model in
 * ProgettoScadaStore before storing it. Every binding change rewrites the object's tag_utilizzi
 * rows in the same transaction. ValidaPagina and TraduzioniMancanti combine the readers to report
 * unbound mandatory ports, stale tags and missing translations.
 */
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Scada;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Il sinottico: pagine, simboli sulla pagina, legami ai tag e testi
/// multilingua delle etichette.
/// </summary>
public sealed class SinotticoStore
{
    /// <summary>
    /// Smallest width and height that Ridimensiona accepts, in the same units as the stored sizes;
    /// a 20x40 resize is rejected because 20 &lt; 24.
    /// </summary>
    private const int Minimo = 24;

    /// <summary>
    /// Supplies the connection, the Gate lock and the transactions used by every method here.
    /// </summary>
    private readonly ZalvoroStore _store;
    /// <summary>
    /// Tag model, used by Collega and ValidaPagina to look up tags by id.
    /// </summary>
    private readonly ProgettoScadaStore _modello;

    public SinotticoStore(ZalvoroStore store, ProgettoScadaStore modello)
    {
        _store = store;
        _modello = modello;
    }

    /// <summary>
    /// Every command in this class runs on this one shared connection, so code using it must hold
    /// _store.Gate.
    /// </summary>
    private Microsoft.Data.Sqlite.SqliteConnection Cn => _store.Connection;

    // ---------------------------------------------------------------
    // Pagine
    public Pagina AggiungiPagina(Pagina p)
    {
        // The name must match Validazione.NomeAmmesso before anything touches the database.
        if (!Validazione.NomeAmmesso.IsMatch(p.Nome))
            throw new ArgumentException($"'{p.Nome}' non è un nome di pagina ammesso: lettere, cifre e trattino basso.");
        // Both ranges are inclusive: width 320 to 7680, height 240 to 4320. For example, 1920x1080
        // passes, while 300x1080 fails on the width.
        if (p.Larghezza is < 320 or > 7680 || p.Altezza is < 240 or > 4320)
            throw new ArgumentException("Dimensioni della pagina fuori da quello che si può mostrare su uno schermo.");

        lock (_store.Gate)
        {
            using var tx = _store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = tx;
            // superseded_by is written as NULL so the new page counts as current and shows up in
            // Pagine.
            cmd.CommandText = """
INSERT INTO pages (page_id, project_id, nome, larghezza, altezza, layout, ordine, revisione, superseded_by)
VALUES ($i,$p,$n,$l,$a,$ly,$o,$r,NULL);
""";
            cmd.Parameters.AddWithValue("$i", p.PageId);
            cmd.Parameters.AddWithValue("$p", p.ProjectId);
            cmd.Parameters.AddWithValue("$n", p.Nome);
            cmd.Parameters.AddWithValue("$l", p.Larghezza);
            cmd.Parameters.AddWithValue("$a", p.Altezza);
            cmd.Parameters.AddWithValue("$ly", p.Layout);
            cmd.Parameters.AddWithValue("$o", p.Ordine);
            cmd.Parameters.AddWithValue("$r", p.Revisione);
            // Unico runs the insert and turns a unique-constraint violation, such as the same name
            // twice in a project, into an ArgumentException. The transaction is then disposed
            // without Commit and rolls back.
            Unico(cmd, $"una pagina di nome '{p.Nome}' c'è già in questo progetto");
            tx.Commit();
            return p;
        }
    }

    public IReadOnlyList<Pagina> Pagine(string projectId)
    {
        lock (_store.Gate)
        {
            var list = new List<Pagina>();
            using var cmd = Cn.CreateCommand();
            // Only current pages are read, ordered by ordine and then by nome, so column 8 is null
            // for every row returned.
            cmd.CommandText = "SELECT page_id,project_id,nome,larghezza,altezza,layout,ordine,revisione,superseded_by FROM pages WHERE project_id=$p AND superseded_by IS NULL ORDER BY ordine, nome;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new Pagina(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetInt32(4), r.GetString(5), r.GetInt32(6), r.GetString(7), r.IsDBNull(8) ? null : r.GetString(8)));
            return list;
        }
    }

    /// <summary>
    /// The key matches either the exact page id or the name ignoring case, and the first match in
    /// Pagine order wins. Superseded pages are never found, and the result is null when nothing
    /// matches.
    /// </summary>
    public Pagina? Pagina(string projectId, string chiave)
        => Pagine(projectId).FirstOrDefault(p => p.PageId == chiave || string.Equals(p.Nome, chiave, StringComparison.OrdinalIgnoreCase));

    // ---------------------------------------------------------------
    // Oggetti sulla pagina
    public OggettoPagina AggiungiOggetto(OggettoPagina o)
    {
        // The genre must exist in the Simboli catalogue; the error message lists every genre that
        // does.
        if (Simboli.Trova(o.Genere) is null)
            throw new ArgumentException($"Il simbolo '{o.Genere}' non esiste. Ci sono: {string.Join(", ", Simboli.Catalogo.Select(s => s.Genere))}.");

        lock (_store.Gate)
        {
            using var tx = _store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
INSERT INTO page_objects (object_id, page_id, genere, x, y, larghezza, altezza, etichetta_key, proprieta_json)
VALUES ($i,$p,$g,$x,$y,$l,$a,$e,$pr);
""";
            cmd.Parameters.AddWithValue("$i", o.ObjectId);
            cmd.Parameters.AddWithValue("$p", o.PageId);
            cmd.Parameters.AddWithValue("$g", o.Genere);
            cmd.Parameters.AddWithValue("$x", o.X);
            cmd.Parameters.AddWithValue("$y", o.Y);
            cmd.Parameters.AddWithValue("$l", o.Larghezza);
            cmd.Parameters.AddWithValue("$a", o.Altezza);
            cmd.Parameters.AddWithValue("$e", o.EtichettaChiave);
            cmd.Parameters.AddWithValue("$pr", o.ProprietaJson);
            // Runs directly rather than through Unico, so any constraint failure reaches the
            // caller as a SqliteException.
            cmd.ExecuteNonQuery();
            tx.Commit();
            return o;
        }
    }

    /// <summary>
    /// Solo le coordinate. Tutto il resto resta com'era.
    /// </summary>
    public OggettoPagina Sposta(string objectId, int x, int y)
    {
        lock (_store.Gate)
        {
            using var tx = _store.Begin();
            using (var cmd = Cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE page_objects SET x=$x, y=$y WHERE object_id=$i;";
                cmd.Parameters.AddWithValue("$x", x);
                cmd.Parameters.AddWithValue("$y", y);
                cmd.Parameters.AddWithValue("$i", objectId);
                // Zero rows updated means no object has that id. Throwing before Commit lets the
                // transaction roll back when it is disposed.
                if (cmd.ExecuteNonQuery() == 0)
                    throw new ArgumentException($"L'oggetto '{objectId}' non esiste.");
            }
            tx.Commit();
        }
        // Re-reads the row after the lock is released; Oggetto takes the lock itself. The ! relies
        // on the row just updated still existing.
        return Oggetto(objectId)!;
    }

    /// <summary>
    /// La larghezza e l'altezza di un simbolo, come la posizione.
    /// </summary>
    public OggettoPagina Ridimensiona(string objectId, int larghezza, int altezza)
    {
        // Both dimensions are checked before any database work, so a rejected resize leaves
        // nothing to undo.
        if (larghezza < Minimo || altezza < Minimo)
            throw new ArgumentException(
                $"Dimensione minima {Minimo}x{Minimo}: un simbolo più piccolo non si riesce più " +
                "a selezionare con il mouse, e sparire non è un modo di cancellare.");

        lock (_store.Gate)
        {
            using var tx = _store.Begin();
            using (var cmd = Cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE page_objects SET larghezza=$l, altezza=$a WHERE object_id=$i;";
                cmd.Parameters.AddWithValue("$l", larghezza);
                cmd.Parameters.AddWithValue("$a", altezza);
                cmd.Parameters.AddWithValue("$i", objectId);
                if (cmd.ExecuteNonQuery() == 0)
                    throw new ArgumentException($"L'oggetto '{objectId}' non esiste.");
            }
            tx.Commit();
        }
        // Returns the full stored row, with position and other fields unchanged, read the same way
        // as in Sposta.
        return Oggetto(objectId)!;
    }

    /// <summary>
    /// Levare un simbolo dalla pagina ne leva anche i legami, com'è giusto:
    /// sono suoi.
    /// </summary>
    public bool EliminaOggetto(string objectId)
    {
        lock (_store.Gate)
        {
            using var tx = _store.Begin();
            using (var b = Cn.CreateCommand())
            {
                b.Transaction = tx;
                // Bindings are deleted before the object in one transaction, so a failure leaves
                // neither half of the deletion applied.
                b.CommandText = "DELETE FROM bindings WHERE object_id=$i;";
                b.Parameters.AddWithValue("$i", objectId);
                b.ExecuteNonQuery();
            }
            int n;
            using (var cmd = Cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM page_objects WHERE object_id=$i;";
                cmd.Parameters.AddWithValue("$i", objectId);
                n = cmd.ExecuteNonQuery();
            }
            // The object's bindings are gone at this point, so the refresh deletes its Binding
            // usage rows and inserts none.
            AggiornaUtilizziBinding(tx, objectId);
            tx.Commit();
            // True only if the object row existed; an unknown id returns false instead of
            // throwing.
            return n > 0;
        }
    }

    /// <summary>
    /// Via un legame senza toccare il simbolo: la porta torna libera per
    /// un altro tag.
    /// </summary>
    public bool Scollega(string objectId, string porta)
    {
        lock (_store.Gate)
        {
            using var tx = _store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = tx;
            // NOCASE lets a port name in any letter case match the stored name, so "Stato" also
            // removes "stato".
            cmd.CommandText = "DELETE FROM bindings WHERE object_id=$i AND porta=$p COLLATE NOCASE;";
            cmd.Parameters.AddWithValue("$i", objectId);
            cmd.Parameters.AddWithValue("$p", porta);
            var n = cmd.ExecuteNonQuery();
            // Rebuilds the usage rows so the remaining bindings' descriptions no longer mention
            // this port.
            AggiornaUtilizziBinding(tx, objectId);
            tx.Commit();
            return n > 0;
        }
    }

    public OggettoPagina? Oggetto(string objectId)
    {
        lock (_store.Gate)
        {
            using var cmd = Cn.CreateCommand();
            cmd.CommandText = "SELECT object_id,page_id,genere,x,y,larghezza,altezza,etichetta_key,proprieta_json FROM page_objects WHERE object_id=$i;";
            cmd.Parameters.AddWithValue("$i", objectId);
            using var r = cmd.ExecuteReader();
            // Returns null when no row has this id.
            return r.Read() ? LeggiOggetto(r) : null;
        }
    }

    public IReadOnlyList<OggettoPagina> Oggetti(string pageId)
    {
        lock (_store.Gate)
        {
            var list = new List<OggettoPagina>();
            using var cmd = Cn.CreateCommand();
            // Rows come ordered by y and then x: top to bottom, and left to right within the same
            // y.
            cmd.CommandText = "SELECT object_id,page_id,genere,x,y,larghezza,altezza,etichetta_key,proprieta_json FROM page_objects WHERE page_id=$p ORDER BY y, x;";
            cmd.Parameters.AddWithValue("$p", pageId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(LeggiOggetto(r));
            return list;
        }
    }

    // ---------------------------------------------------------------
    // Legami: il tag giusto, legato alla porta giusta
    /// <summary>
    /// Lega un tag a una porta. La porta va cercata nel simbolo, non scritta
    /// a mano, e la sua richiesta deve essere soddisfatta dal tipo del tag.
    /// Un Bool in una porta numerica è un legame che non si vede e non si
    /// può usare, perciò viene rifiutato.
    /// </summary>
    public Legame Collega(Legame l)
    {
        // These checks run before the lock is taken; each reader here takes the lock briefly on
        // its own.
        var oggetto = Oggetto(l.ObjectId)
            ?? throw new ArgumentException($"L'oggetto '{l.ObjectId}' non esiste.");
        // The ! relies on the stored genre being in the catalogue, which AggiungiOggetto checked
        // when the object was added.
        var simbolo = Simboli.Trova(oggetto.Genere)!;
        // The port is resolved through the symbol; the error lists each port with its expected
        // kind.
        var porta = simbolo.Porta(l.Porta)
            ?? throw new ArgumentException(
                $"Il simbolo '{simbolo.Genere}' non ha una porta '{l.Porta}'. Ha: " +
                $"{string.Join(", ", simbolo.Porte.Select(p => $"{p.Nome} ({p.Attesa})"))}.");

        var tag = _modello.TagPerId(l.TagId)
            ?? throw new ArgumentException($"Il tag '{l.TagId}' non esiste in questo progetto.");
        // The tag must be current, and its project's current pages must include the object's page.
        // A tag from project A bound to an object on a page of project B is rejected.
        if (tag.SupersededBy is not null || Pagine(tag.ProjectId).All(p => p.PageId != oggetto.PageId))
            throw new ArgumentException("Tag e oggetto devono appartenere alla stessa commessa corrente.");

        var booleano = Validazione.Booleano(tag.Tipo);
        var numerico = Validazione.Numerico(tag.Tipo);
        // Only Booleana and Numerica ports constrain the tag type; a port expecting any other kind
        // accepts every tag type.
        if (porta.Attesa == TipoPorta.Booleana && !booleano)
            throw new ArgumentException(
                $"La porta '{porta.Nome}' di '{simbolo.Genere}' vuole un Bool, e '{tag.Nome}' è {tag.Tipo}. " +
                "Collegato così il simbolo resterebbe sempre grigio, senza dire perché.");
        if (porta.Attesa == TipoPorta.Numerica && !numerico)
            throw new ArgumentException(
                $"La porta '{porta.Nome}' di '{simbolo.Genere}' vuole un numero, e '{tag.Nome}' è {tag.Tipo}.");
        // A writable port needs a tag declared LetturaScrittura.
        if (porta.Scrivibile && tag.Accesso != AccessoTag.LetturaScrittura)
            throw new ArgumentException(
                $"La porta '{porta.Nome}' comanda, e '{tag.Nome}' è in sola lettura: sarebbe un pulsante finto. " +
                "Dichiara il tag LetturaScrittura, oppure non collegare il comando.");

        string salvato;
        lock (_store.Gate)
        {
            using var tx = _store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = tx;
            // Upsert keyed on (object_id, porta). Rebinding a port replaces the tag and options
            // but keeps the existing binding_id, which RETURNING hands back. A new row returns
            // l.BindingId.
            cmd.CommandText = """
INSERT INTO bindings (binding_id, object_id, porta, tag_id, opzioni_json)
VALUES ($i,$o,$p,$t,$j)
ON CONFLICT(object_id, porta) DO UPDATE SET tag_id=$t, opzioni_json=$j
RETURNING binding_id;
""";
            cmd.Parameters.AddWithValue("$i", l.BindingId);
            cmd.Parameters.AddWithValue("$o", l.ObjectId);
            // Stores the symbol's own spelling of the port name rather than the caller's, so
            // stored names always match the catalogue.
            cmd.Parameters.AddWithValue("$p", porta.Nome);
            cmd.Parameters.AddWithValue("$t", l.TagId);
            cmd.Parameters.AddWithValue("$j", l.OpzioniJson);
            salvato = (string)cmd.ExecuteScalar()!;
            AggiornaUtilizziBinding(tx, l.ObjectId);
            tx.Commit();
        }
        // The returned copy carries the stored id and the canonical port name, and either can
        // differ from the input.
        return l with { BindingId = salvato, Porta = porta.Nome };
    }

    // Modificare un binding aggiorna l'elenco dei punti di impiego del tag
    // senza salvare nessun blob di pagina.
    private void AggiornaUtilizziBinding(Microsoft.Data.Sqlite.SqliteTransaction tx, string objectId)
    {
        // Takes no lock and runs in the caller's transaction, so callers must already hold Gate
        // and an open tx. It deletes the object's Binding rows and inserts one row per bound tag,
        // joining only current pages and tags of the same project. For example, an object of genre
        // Valvola with ports Aperta and Chiusa both bound to tag V1 gets one V1 row whose
        // description joins both entries with "; ".
        using var cmd = Cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
DELETE FROM tag_utilizzi WHERE genere='Binding' AND oggetto_id=$o;
INSERT INTO tag_utilizzi (tag_id, genere, oggetto_id, descrizione)
SELECT b.tag_id, 'Binding', b.object_id,
       group_concat(o.genere || '.' || b.porta || ' = ' || t.nome, '; ')
FROM bindings b
JOIN page_objects o ON o.object_id=b.object_id
JOIN pages p ON p.page_id=o.page_id
JOIN tags t ON t.tag_id=b.tag_id AND t.project_id=p.project_id
WHERE b.object_id=$o AND p.superseded_by IS NULL AND t.superseded_by IS NULL
GROUP BY b.tag_id, b.object_id;
""";
        cmd.Parameters.AddWithValue("$o", objectId);
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<Legame> Legami(string objectId)
    {
        lock (_store.Gate)
        {
            var list = new List<Legame>();
            using var cmd = Cn.CreateCommand();
            // Returns the object's bindings ordered by port name.
            cmd.CommandText = "SELECT binding_id,object_id,porta,tag_id,opzioni_json FROM bindings WHERE object_id=$o ORDER BY porta;";
            cmd.Parameters.AddWithValue("$o", objectId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new Legame(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4)));
            return list;
        }
    }

    // ---------------------------------------------------------------
    // Validazione
    /// <summary>
    /// Ogni legame a un tag che non c'è più, ogni porta obbligatoria non
    /// collegata: sono errori da fermare prima di pubblicare.
    /// </summary>
    public IReadOnlyList<Difetto> ValidaPagina(string projectId, string pageId)
    {
        var out_ = new List<Difetto>();
        foreach (var o in Oggetti(pageId))
        {
            var simbolo = Simboli.Trova(o.Genere);
            // An unknown genre gives one defect, and that object's ports are not checked further.
            if (simbolo is null) { out_.Add(new Difetto(o.ObjectId, $"simbolo sconosciuto '{o.Genere}'")); continue; }

            var legami = Legami(o.ObjectId);
            // A mandatory port counts as bound if any binding has its name ignoring case; the
            // defect message quotes what the port is for.
            foreach (var porta in simbolo.Porte.Where(p => p.Obbligatoria))
                if (legami.All(l => !string.Equals(l.Porta, porta.Nome, StringComparison.OrdinalIgnoreCase)))
                    out_.Add(new Difetto(o.ObjectId, $"la porta obbligatoria '{porta.Nome}' di '{o.Genere}' non è collegata a nessun tag: {porta.ACosaServe}"));

            // Each binding is looked up in the model. A missing tag and a superseded tag give
            // different defects, and a current tag gives none.
            foreach (var l in legami)
                if (_modello.TagPerId(l.TagId) is not { } tagLegato)
                    out_.Add(new Difetto(o.ObjectId, $"la porta '{l.Porta}' è collegata a un tag che non esiste più"));
                else if (tagLegato.SupersededBy is not null)
                    out_.Add(new Difetto(o.ObjectId, $"la porta '{l.Porta}' è collegata a una revisione superata del tag '{tagLegato.Nome}'"));
        }
        return out_;
    }

    // ---------------------------------------------------------------
    // Testi multilingua — le etichette non sono mai scritte nel sinottico
    public void ImpostaTesto(Testo t)
    {
        // The language must pass Lingue.Ammessa. It is stored lowercased, so "IT" and "it" write
        // the same row.
        if (!Lingue.Ammessa(t.Lingua))
            throw new ArgumentException($"Lingua '{t.Lingua}' non gestita. Ci sono: {string.Join(", ", Lingue.Tutte)}.");
        lock (_store.Gate)
        {
            using var tx = _store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = tx;
            // Upsert keyed on project, key and language: a second call overwrites the value and
            // the timestamp.
            cmd.CommandText = """
INSERT INTO texts (project_id, chiave, lingua, valore, aggiornato_il) VALUES ($p,$c,$l,$v,$q)
ON CONFLICT(project_id, chiave, lingua) DO UPDATE SET valore=$v, aggiornato_il=$q;
""";
            cmd.Parameters.AddWithValue("$p", t.ProjectId);
            cmd.Parameters.AddWithValue("$c", t.Chiave);
            cmd.Parameters.AddWithValue("$l", t.Lingua.ToLowerInvariant());
            cmd.Parameters.AddWithValue("$v", t.Valore);
            // Round-trip "O" format, which Testi parses back with DateTimeOffset.Parse.
            cmd.Parameters.AddWithValue("$q", t.AggiornatoIl.ToString("O"));
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
    }

    public IReadOnlyList<Testo> Testi(string projectId, string? lingua = null)
    {
        lock (_store.Gate)
        {
            var list = new List<Testo>();
            using var cmd = Cn.CreateCommand();
            // The language filter is added only when one is given, lowercased to match the stored
            // form; rows are ordered by key and then by language.
            cmd.CommandText = "SELECT project_id,chiave,lingua,valore,aggiornato_il FROM texts WHERE project_id=$p" + (lingua is null ? "" : " AND lingua=$l") + " ORDER BY chiave, lingua;";
            cmd.Parameters.AddWithValue("$p", projectId);
            if (lingua is not null) cmd.Parameters.AddWithValue("$l", lingua.ToLowerInvariant());
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new Testo(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), DateTimeOffset.Parse(r.GetString(4))));
            return list;
        }
    }

    /// <summary>
    /// Per ogni etichetta usata nel sinottico, quali lingue le mancano.
    /// </summary>
    public IReadOnlyList<TraduzioneMancante> TraduzioniMancanti(string projectId)
    {
        var out_ = new List<TraduzioneMancante>();
        // Maps each key to the set of languages that have text for it; language comparison ignores
        // case.
        var presenti = Testi(projectId).GroupBy(t => t.Chiave, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Lingua).ToHashSet(StringComparer.OrdinalIgnoreCase),
                          StringComparer.Ordinal);
        // Le chiavi usate dalle etichette dei simboli.
        var usate = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pagina in Pagine(projectId))
            foreach (var o in Oggetti(pagina.PageId))
            {
                // An empty key means the object has no label and is skipped. A key used by several
                // objects keeps the last location seen, in Pagine order and then Oggetti order.
                if (o.EtichettaChiave.Length > 0) usate[o.EtichettaChiave] = $"pagina {pagina.Nome}, oggetto {o.Genere}";
            }
        foreach (var (chiave, dove) in usate)
        {
            // A key that is used but has no text in any language gets one entry for each language
            // in Lingue.Tutte.
            if (!presenti.ContainsKey(chiave))
                foreach (var lingua in Lingue.Tutte) out_.Add(new TraduzioneMancante(chiave, lingua, $"{dove} — la chiave non esiste in nessuna lingua"));
        }
        // For keys with some text, each language that lacks it is reported, with its location or
        // "not used by any page". If Lingue.Tutte held two languages and a key had text in one of
        // them, this gives one entry for the other. Keys with no text are not in presenti, so they
        // are not reported twice.
        foreach (var (chiave, lingue) in presenti)
        foreach (var lingua in Lingue.Tutte)
            if (!lingue.Contains(lingua))
                out_.Add(new TraduzioneMancante(chiave, lingua, usate.GetValueOrDefault(chiave, "non usata da nessuna pagina")));
        // Sorted ordinally by key and then by language, whichever loop produced the entry.
        return out_.OrderBy(x => x.Chiave, StringComparer.Ordinal).ThenBy(x => x.Lingua, StringComparer.Ordinal).ToList();
    }

    // ---------------------------------------------------------------
    private static OggettoPagina LeggiOggetto(Microsoft.Data.Sqlite.SqliteDataReader r)
        => new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5), r.GetInt32(6), r.GetString(7), r.GetString(8));

    /// <summary>
    /// Runs the command, turning only SQLite extended code 2067 (SQLITE_CONSTRAINT_UNIQUE) into an
    /// ArgumentException with the given message and the original as inner exception. Every other
    /// error propagates unchanged.
    /// </summary>
    private static void Unico(Microsoft.Data.Sqlite.SqliteCommand cmd, string seDuplicato)
    {
        try { cmd.ExecuteNonQuery(); }
        catch (Microsoft.Data.Sqlite.SqliteException e) when (e.SqliteExtendedErrorCode == 2067)
        { throw new ArgumentException($"{seDuplicato}.", e); }
    }
}
