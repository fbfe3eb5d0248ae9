/*
 * Keeps a project's SCADA documents (theme, navigation menu, recipes and value history) as JSON
 * rows in the SQLite table scada_documenti, one row per project, kind and key. Each setter
 * validates its document, throws ArgumentException on any defect before writing, and then upserts
 * the row. The recipe and history setters also keep tag usage up to date in the model store.
 * Ricontrolla re-runs the same checks on the stored documents, and FileDelPacchetto serializes
 * them for a package with tag ids turned into tag names. Every database access holds store.Gate,
 * and every write runs in its own transaction.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Zalvoro.V2.Engine;

/// <summary>La base da scrittura del SCADA: tema, menu operativo, ricette, storico dei valori.</summary>
public sealed class BaseScadaStore
{
    /// <summary>
    /// The connection, the lock (Gate) and the transactions (Begin) all come from this store.
    /// </summary>
    private readonly ZalvoroStore store;
    private readonly ProgettoScadaStore modello;
    private readonly SinotticoStore sinottico;

    /// <summary>
    /// These values go into the genere column. Theme, menu and history are written with the empty
    /// key, so each project has at most one of each; recipes use the recipe name as the key.
    /// </summary>
    private const string GenereTema = "tema";
    private const string GenereNavigazione = "navigazione";
    private const string GenereRicetta = "ricetta";
    private const string GenereStorico = "storico";

    public BaseScadaStore(ZalvoroStore store, ProgettoScadaStore modello, SinotticoStore sinottico)
    {
        this.store = store;
        this.modello = modello;
        this.sinottico = sinottico;
    }

    private SqliteConnection Cn => store.Connection;

    /// <summary>
    /// The resolver handed to validation treats a tag as known only if it exists, belongs to this
    /// project and has no SupersededBy. A tag from another project, or one that has been replaced,
    /// resolves to null just like a missing id.
    /// </summary>
    private Func<string, Scada.Tag?> TagDel(string projectId)
        => id => { var t = modello.TagPerId(id); return t is null || t.ProjectId != projectId || t.SupersededBy is not null ? null : t; };

    // ---------------------------------------------------------------------------------- il tema

    public Scada.TemaScada? Tema(string projectId)
        => Leggi<Scada.TemaScada>(projectId, GenereTema, "");

    /// <summary>
    /// If validation fails, nothing is written and the exception lists every defect; on success the
    /// stored row is replaced and the given theme is returned unchanged.
    /// </summary>
    public Scada.TemaScada ImpostaTema(string projectId, Scada.TemaScada t, string revisione)
    {
        Controlla(Scada.Tema.Difetti(t));
        Scrivi(projectId, GenereTema, "", Scada.BaseScada.Serializza(t), revisione);
        return t;
    }

    /// <summary>
    /// Deleting a theme that is not stored is not an error; the DELETE simply affects no rows.
    /// </summary>
    public void TogliTema(string projectId) => Togli(projectId, GenereTema, "");

    // --------------------------------------------------------------------------------- il menu

    public Scada.NavigazioneScada? Navigazione(string projectId)
        => Leggi<Scada.NavigazioneScada>(projectId, GenereNavigazione, "");

    public Scada.NavigazioneScada ImpostaNavigazione(string projectId, Scada.NavigazioneScada n, string revisione)
    {
        // The menu is checked against the page ids the synoptic store holds at this moment, so a
        // menu that points to a page not present now is rejected.
        Controlla(Scada.BaseScada.Navigazione(n, Pagine(projectId)));
        Scrivi(projectId, GenereNavigazione, "", Scada.BaseScada.Serializza(n), revisione);
        return n;
    }

    public void TogliNavigazione(string projectId) => Togli(projectId, GenereNavigazione, "");

    /// <summary>
    /// Page ids are compared ordinally, so they must match in case.
    /// </summary>
    private HashSet<string> Pagine(string projectId)
        => sinottico.Pagine(projectId).Select(p => p.PageId).ToHashSet(StringComparer.Ordinal);

    // ------------------------------------------------------------------------------- le ricette

    public IReadOnlyList<Scada.RicettaScada> Ricette(string projectId)
    {
        // Elenco already orders rows by key in SQL, but the recipes are re-sorted here by Nome
        // with ordinal comparison. The database is read again on every call.
        var tutte = new List<Scada.RicettaScada>();
        tutte.AddRange(Elenco(projectId, GenereRicetta)
            .Select(x => Scada.BaseScada.Leggi<Scada.RicettaScada>(x.json)).OrderBy(r => r.Nome, StringComparer.Ordinal));
        return new ListaImmutabile<Scada.RicettaScada>(tutte);
    }

    /// <summary>
    /// Names match case-insensitively, so "Mix" and "MIX" are the same recipe.
    /// </summary>
    public Scada.RicettaScada? Ricetta(string projectId, string nome)
        => Ricette(projectId).FirstOrDefault(r => string.Equals(r.Nome, nome, StringComparison.OrdinalIgnoreCase));

    /// <summary>Salva la ricetta: la validazione passa <b>prima</b> del limite di cinquanta ricette.</summary>
    public Scada.RicettaScada ImpostaRicetta(string projectId, Scada.RicettaScada r, string revisione)
    {
        // I valori di ogni record seguono l'ordine delle voci; a parità, il _tag_.
        var ordine = r.Voci.Select((v, i) => (v.Tag, i)).GroupBy(x => x.Tag, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().i, StringComparer.Ordinal);

        // Each tag maps to the index of its first voce. For example, with voci A, B and record
        // values B, X, A, the values become A (0), B (1), X (int.MaxValue). Tags that are not
        // among the voci always go last, sorted by tag among themselves.
        var t = r with
        {
            Record = new ListaImmutabile<Scada.RecordRicetta>(r.Record.Select(x => x with
            {
                Valori = new ListaImmutabile<Scada.ValoreRicetta>(
                    x.Valori.OrderBy(v => ordine.GetValueOrDefault(v.Tag, int.MaxValue)).ThenBy(v => v.Tag, StringComparer.Ordinal).ToList()),
            }).ToList()),
        };

        Controlla(Scada.BaseScada.Ricetta(t, TagDel(projectId)));

        // The 50-recipe limit counts only new names, so with 50 stored an existing recipe can
        // still be updated. On update the stored casing wins: saving "MIX" over "Mix" rewrites the
        // row keyed "Mix".
        var esistente = Ricetta(projectId, r.Nome);
        if (esistente is null && Ricette(projectId).Count >= 50)
            throw new ArgumentException("Il progetto ha già 50 ricette: è il massimo.");
        var nome = esistente?.Nome ?? t.Nome;
        Scrivi(projectId, GenereRicetta, nome, Scada.BaseScada.Serializza(t with { Nome = nome }), revisione);

        // L'uso delle voci di ricetta è un fatto del progetto: chi non c'è più perde l'uso.
        foreach (var v in esistente?.Voci ?? [])
            if (!t.Voci.Any(x => x.Tag == v.Tag))
                modello.DimenticaUtilizzo(v.Tag, Scada.GenereUtilizzo.Ricetta, "ricetta:" + nome);
        // Usage is registered again for every current voce, not only for new ones, under the key
        // "ricetta:" plus the stored name.
        foreach (var v in t.Voci)
            modello.RegistraUtilizzo(new(v.Tag, Scada.GenereUtilizzo.Ricetta, "ricetta:" + nome, "ricetta " + nome));
        // The caller gets the normalized recipe with the stored name, which can differ from the
        // input in value order and in name casing.
        return t with { Nome = nome };
    }

    /// <summary>
    /// Returns false when no recipe matches the name case-insensitively. Otherwise it deletes the
    /// row by its stored name and drops the usage of each of its voci.
    /// </summary>
    public bool TogliRicetta(string projectId, string nome)
    {
        var r = Ricetta(projectId, nome);
        if (r is null) return false;
        Togli(projectId, GenereRicetta, r.Nome);
        foreach (var v in r.Voci) modello.DimenticaUtilizzo(v.Tag, Scada.GenereUtilizzo.Ricetta, "ricetta:" + r.Nome);
        return true;
    }

    // -------------------------------------------------------------------------- lo storico dei valori

    public Scada.StoricoScada? Storico(string projectId) => Leggi<Scada.StoricoScada>(projectId, GenereStorico, "");

    public Scada.StoricoScada ImpostaStorico(string projectId, Scada.StoricoScada s, string revisione)
    {
        // Validation comes before the old history is read, so a rejected history leaves both the
        // row and the usage records untouched.
        Controlla(Scada.BaseScada.Storico(s, TagDel(projectId)));
        // Prima l'elenco di prima: serve a togliere l'uso di chi non c'è più.
        var prima = Storico(projectId);
        Scrivi(projectId, GenereStorico, "", Scada.BaseScada.Serializza(s), revisione);
        // There is one history per project, so the usage key is just the constant "storico". Tags
        // that were in the old series but not in the new ones lose their usage.
        foreach (var x in prima?.Serie ?? [])
            if (!s.Serie.Any(y => y.Tag == x.Tag))
                modello.DimenticaUtilizzo(x.Tag, Scada.GenereUtilizzo.Storico, GenereStorico);
        foreach (var x in s.Serie) modello.RegistraUtilizzo(new(x.Tag, Scada.GenereUtilizzo.Storico, GenereStorico, "storico dei valori"));
        return s;
    }

    // ----------------------------------------------------------------------- il blocco del progetto

    /// <summary>Ripassa tutta la base: i difetti che non bloccano il salvataggio (il progetto può arrivare
    /// guasto), ma vetano la pubblicazione.</summary>
    public IReadOnlyList<string> Ricontrolla(string projectId)
    {
        // Stored documents are checked against the current pages and tags. A document that was
        // valid when saved can therefore report defects later, after pages or tags change. Each
        // message is prefixed with its area, and recipes also with their name.
        var difetti = new List<string>();
        var del = TagDel(projectId);
        if (Tema(projectId) is { } tema) difetti.AddRange(Scada.Tema.Difetti(tema).Select(d => $"tema [{d.Campo}] {d.Motivo}"));
        if (Navigazione(projectId) is { } nav)
            difetti.AddRange(Scada.BaseScada.Navigazione(nav, Pagine(projectId)).Select(d => $"menu [{d.Campo}] {d.Motivo}"));
        foreach (var r in Ricette(projectId))
            difetti.AddRange(Scada.BaseScada.Ricetta(r, del).Select(d => $"ricetta «{r.Nome}» [{d.Campo}] {d.Motivo}"));
        if (Storico(projectId) is { } st) difetti.AddRange(Scada.BaseScada.Storico(st, del).Select(d => $"storico [{d.Campo}] {d.Motivo}"));
        return difetti;
    }

    /// <summary>
    /// Collects every non-empty text: menu titles first, then, for each recipe in name order, its
    /// title, its voci labels and its record titles. Each text comes with a description of where it
    /// appears. Null and empty texts are skipped.
    /// </summary>
    public IReadOnlyList<(string Testo, string Punto)> ChiaviDiTesto(string projectId)
    {
        var c = new List<(string, string)>();
        foreach (var v in Navigazione(projectId)?.Voci ?? [])
            if (v.Titolo is { Length: > 0 } t) c.Add((t, "menu, voce " + Scada.BaseScada.Identita(v)));
        foreach (var r in Ricette(projectId))
        {
            if (r.Titolo is { Length: > 0 } t) c.Add((t, "ricetta " + r.Nome));
            foreach (var v in r.Voci) if (v.Etichetta is { Length: > 0 } e) c.Add((e, "ricetta " + r.Nome + ", voce"));
            foreach (var x in r.Record) if (x.Titolo is { Length: > 0 } tr) c.Add((tr, "ricetta " + r.Nome + ", record " + x.Nome));
        }
        return c;
    }

    /// <summary>I file SCADA di un progetto, <b>in forma canonica</b>: stesso progetto, stessi byte.</summary>
    public IReadOnlyDictionary<string, string> FileDelPacchetto(string projectId)
    {
        // A file is added only if its document is stored; the recipes file is added only when at
        // least one recipe exists.
        var f = new Dictionary<string, string>(StringComparer.Ordinal);
        if (Tema(projectId) is { } tema) f["progetto/tema.json"] = Scada.BaseScada.Serializza(tema);
        if (Navigazione(projectId) is { } nav) f["progetto/navigazione.json"] = Scada.BaseScada.Serializza(nav);
        // Recipes keep the ordering from Ricette. Tag ids in voci and record values are replaced
        // by tag names, and an unknown tag becomes the empty string.
        var ricette = Ricette(projectId);
        if (ricette.Count > 0)
            f["progetto/ricette.json"] = Scada.BaseScada.Serializza(ricette
                .Select(r => r with
                {
                    Voci = new ListaImmutabile<Scada.VoceRicetta>(r.Voci.Select(v => v with { Tag = GuidaDiTag(v.Tag) }).ToList()),
                    Record = new ListaImmutabile<Scada.RecordRicetta>(r.Record.Select(x => x with
                    {
                        Valori = new ListaImmutabile<Scada.ValoreRicetta>(x.Valori.Select(v => v with { Tag = GuidaDiTag(v.Tag) }).ToList()),
                    }).ToList()),
                })
                .ToList());
        // The history series are sorted after the tag id is replaced by its name, so their order
        // in the file depends only on the names.
        if (Storico(projectId) is { } st)
            f["progetto/storico.json"] = Scada.BaseScada.Serializza(st with
            {
                Serie = new ListaImmutabile<Scada.SerieStorico>(
                    st.Serie.Select(x => x with { Tag = GuidaDiTag(x.Tag) }).OrderBy(x => x.Tag, StringComparer.Ordinal).ToList()),
            });
        return f;
    }

    // ------------------------------------------------------------------------------ supporto

    private T? Leggi<T>(string projectId, string genere, string chiave) where T : class
    {
        // ExecuteScalar returns null when there is no row. The pattern match also turns a DBNull
        // value into a null result.
        lock (store.Gate)
        {
            using var cmd = Cn.CreateCommand();
            cmd.CommandText = "SELECT json FROM scada_documenti WHERE project_id=$p AND genere=$g AND chiave=$k;";
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$g", genere);
            cmd.Parameters.AddWithValue("$k", chiave);
            return cmd.ExecuteScalar() is string s ? Scada.BaseScada.Leggi<T>(s) : null;
        }
    }

    /// <summary>
    /// All rows are copied into a list while the lock is held, so the reader and command are
    /// disposed before the lock is released.
    /// </summary>
    private IReadOnlyList<(string chiave, string json)> Elenco(string projectId, string genere)
    {
        lock (store.Gate)
        {
            var righe = new List<(string, string)>();
            using (var cmd = Cn.CreateCommand())
            {
                cmd.CommandText = "SELECT chiave, json FROM scada_documenti WHERE project_id=$p AND genere=$g ORDER BY chiave;";
                cmd.Parameters.AddWithValue("$p", projectId);
                cmd.Parameters.AddWithValue("$g", genere);
                using var r = cmd.ExecuteReader();
                while (r.Read()) righe.Add((r.GetString(0), r.GetString(1)));
            }
            return righe;
        }
    }

    /// <summary>
    /// If a row already has the same project, kind and key, the upsert replaces its json, revision
    /// and timestamp. The timestamp is UTC in round-trip "O" format. If the command throws, the
    /// transaction is disposed without being committed.
    /// </summary>
    private void Scrivi(string projectId, string genere, string chiave, string json, string revisione)
    {
        lock (store.Gate)
        {
            using var tx = store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO scada_documenti (project_id, genere, chiave, json, revisione, aggiornato_il)
                VALUES ($p,$g,$k,$j,$r,$q)
                ON CONFLICT(project_id, genere, chiave) DO UPDATE SET json=$j, revisione=$r, aggiornato_il=$q;
                """;
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$g", genere);
            cmd.Parameters.AddWithValue("$k", chiave);
            cmd.Parameters.AddWithValue("$j", json);
            cmd.Parameters.AddWithValue("$r", revisione);
            cmd.Parameters.AddWithValue("$q", DateTimeOffset.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
    }

    private void Togli(string projectId, string genere, string chiave)
    {
        lock (store.Gate)
        {
            using var tx = store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM scada_documenti WHERE project_id=$p AND genere=$g AND chiave=$k;";
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$g", genere);
            cmd.Parameters.AddWithValue("$k", chiave);
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
    }

    /// <summary>
    /// Every defect is written as "[field] reason", and they are all joined with spaces into a
    /// single message.
    /// </summary>
    private static void Controlla(IReadOnlyList<Scada.Difetto> difetti)
    {
        if (difetti.Count > 0)
            throw new ArgumentException(string.Join(" ", difetti.Select(d => $"[{d.Campo}] {d.Motivo}")));
    }

    /// <summary>I riferimenti nei pacchetti sono <b>guide</b>, non chiavi: il _tag_ interno cambia a ogni
    /// ricostruzione da seme del progetto, la guida resta.</summary>
    private string GuidaDiTag(string tagId) => modello.TagPerId(tagId)?.Nome ?? "";
}
