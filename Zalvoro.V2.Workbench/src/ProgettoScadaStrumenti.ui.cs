/*
 * Two tool handlers write SCADA project declarations: one sets the player's menu, main page and
 * idle-return time, the other declares a recipe of PLC values with limits. Each builds its
 * ToolDefinition in the constructor. ExecuteAsync runs inside ArgomentiBase.Esegui: it reads the
 * JSON arguments and merges them with what is already stored for the project. It then saves the
 * result with the current project revision and returns an anonymous summary. Pages come from
 * SinotticoStore, tags from ProgettoScadaStore, and navigation and recipes go through
 * BaseScadaStore.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>Il menu e il default del player: le pagine, le viste, il ritorno e la principale.</summary>
public sealed class ImpostaNavigazioneTool : IToolHandler
{
    /// <summary>
    /// Reads and writes the stored navigation and lists the project's recipes, which decide whether
    /// the default menu gets a recipe entry.
    /// </summary>
    private readonly BaseScadaStore _basi;
    /// <summary>
    /// Supplies the synoptic pages that menu entries and the main page are resolved against.
    /// </summary>
    private readonly SinotticoStore _sinottico;

    public ToolDefinition Definition { get; }

    public ImpostaNavigazioneTool(BaseScadaStore basi, SinotticoStore sinottico) { _basi = basi; _sinottico = sinottico;
        // The allowed views and icons are read from BaseScada.Viste and BaseScada.Icone once, when
        // the definition is built, and are embedded in the description text.
        Definition = new ToolDefinition("scada_imposta_navigazione",
            "Dichiara il menu del player e la pagina principale. Ogni voce è una pagina del sinottico o una vista (" + string.Join(", ", BaseScada.Viste) +
            "), con un titolo (chiave di testo), un'icona (" + string.Join(", ", BaseScada.Icone) + ") e se serve un ruolo minimo, che il runtime verifica anche quando la pagina si chiede a mano. Senza voci si propone il menu standard: le pagine, poi allarmi, comandi, parametri, ricette, trend, impostazioni.",
            EffectClass.LocalWrite,
            [
                new ToolParameter("voci", "string", "JSON: [{\"pagina\": \"Panoramica\", \"titolo\": \"menu.panoramica\", \"icona\": \"casa\"}, {\"vista\": \"allarmi\"}, …]. La pagina per nome o identificativo.", false),
                new ToolParameter("principale", "string", "La pagina (nome o identificativo) o la vista su cui il player si apre. Dev'essere una voce del menu.", false),
                new ToolParameter("ritorno_s", "integer", "Dopo quanti secondi senza tocchi il pannello torna alla principale (30…3600, 0 = mai). Default 0.", false),
            ]);
    }

    /// <summary>
    /// Returns an empty fingerprint for any arguments.
    /// </summary>
    public string TargetFingerprint(Zalvoro.V2.Core.Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
        => ArgomentiBase.Esegui(() =>
        {
            string progetto = ctx.Project.ProjectId;
            // Pages are sorted by Ordine, and that order sets the default menu. The first page in
            // this order gets the "casa" icon.
            IReadOnlyList<Pagina> pagine = _sinottico.Pagine(progetto).OrderBy(x => x.Ordine).ToList();
            // Null when the project has no stored navigation. Together with the 'voci' argument,
            // this decides whether a new default menu is built.
            NavigazioneScada? corrente = _basi.Navigazione(progetto);

            List<VoceMenu> voci;
            // A 'voci' argument replaces the whole menu. Anything other than a JSON array is
            // rejected before any entry is read.
            if (ArgomentiBase.Json(a, "voci") is { } dich)
            {
                if (dich.ValueKind != JsonValueKind.Array) throw new ArgumentException("'voci' dev'essere un elenco.");
                voci = new List<VoceMenu>();
                foreach (JsonElement v in dich.EnumerateArray())
                {
                    string? p = ArgomentiBase.Testo(v, "pagina");
                    // The minimum role is accepted under both the snake_case and the camelCase
                    // key.
                    string? r = ArgomentiBase.Testo(v, "ruolo_minimo", "ruoloMinimo");
                    // A page is resolved to its PageId and throws if unknown. View and icon are
                    // lowercased, the role is checked by ArgomentiBase.Ruolo, and the title is
                    // kept as given.
                    voci.Add(new VoceMenu(
                        p is null ? null : RisolviPagina(p),
                        ArgomentiBase.Testo(v, "vista")?.ToLowerInvariant(),
                        ArgomentiBase.Testo(v, "titolo"),
                        ArgomentiBase.Testo(v, "icona")?.ToLowerInvariant(),
                        r is null ? null : ArgomentiBase.Ruolo(r, "ruolo_minimo")));
                }
            }
            else if (corrente is not null) voci = corrente.Voci.ToList();
            else voci = pagine.Select((x, i) => new VoceMenu(x.PageId, null, null, i == 0 ? "casa" : "sinottico", null)).ToList();
            // When there is no 'voci' argument and no stored menu, fixed views are appended after
            // the pages. A stored menu is reused unchanged. Example: pages A and B with no recipes
            // give A, B, allarmi, comandi, parametri, trend, impostazioni, seven entries in all.
            if (ArgomentiBase.Json(a, "voci") is null && corrente is null) voci.Add(new VoceMenu(null, "allarmi", null, "allarme", null));
            if (ArgomentiBase.Json(a, "voci") is null && corrente is null) voci.Add(new VoceMenu(null, "comandi", null, "comando", null));
            if (ArgomentiBase.Json(a, "voci") is null && corrente is null) voci.Add(new VoceMenu(null, "parametri", null, "parametro", null));
            // The recipe view is added only if the project already has at least one recipe.
            if (ArgomentiBase.Json(a, "voci") is null && corrente is null && _basi.Ricette(progetto).Count > 0)
                voci.Add(new VoceMenu(null, "ricette", null, "ricetta", null));
            if (ArgomentiBase.Json(a, "voci") is null && corrente is null) voci.Add(new VoceMenu(null, "trend", null, "trend", null));
            if (ArgomentiBase.Json(a, "voci") is null && corrente is null) voci.Add(new VoceMenu(null, "impostazioni", null, "impostazioni", null));

            // With no 'principale', the stored main page is kept, or else the first entry's
            // identity is used with any "pagina:" prefix removed. A given value that names a view
            // is stored lowercased, and anything else must resolve to a page.
            string? principale = Args.StrOrNull(a, "principale");
            string? id = principale is null
                ? corrente?.Principale ?? voci.Select(BaseScada.Identita).FirstOrDefault()?.Replace("pagina:", "")
                : BaseScada.Viste.Contains(principale.ToLowerInvariant()) ? principale.ToLowerInvariant() : RisolviPagina(principale);
            // The idle-return seconds fall back to the stored value, then to 0. The saved
            // navigation returned by the store is what the summary reports.
            NavigazioneScada s = _basi.ImpostaNavigazione(progetto, new NavigazioneScada(
                1, id, Args.Int(a, "ritorno_s", corrente?.RitornoAllaPrincipaleS ?? 0), voci), ctx.Project.Revision);
            // A missing minimum role is reported as "Visualizzatore". The warning is set whenever
            // any entry has no title.
            return new
            {
                principale = s.Principale is null ? null : NomeVoce(BaseScada.Principale(s.Principale)),
                s.RitornoAllaPrincipaleS,
                voci = s.Voci.Select(v => new { voce = NomeVoce(v), titolo = v.Titolo, icona = v.Icona, ruolo_minimo = v.RuoloMinimo ?? "Visualizzatore" }).ToArray(),
                avviso = s.Voci.Any(v => v.Titolo is null) ? "Alcune voci non hanno un titolo tradotto: il menu mostrerà il nome della pagina o della vista." : null,
                nota = "Dichiarato nel progetto. Il pacchetto che lo porta chiede Quaravia 2.29.0 o più recente: uno più vecchio ignorerebbe i ruoli delle voci.",
            };

            // An exact PageId match wins over a case-insensitive name match, so "panoramica" still
            // finds the page named "Panoramica". With no match, it throws ArgumentException.
            string RisolviPagina(string chiave) =>
                pagine.FirstOrDefault(x => x.PageId == chiave)?.PageId
                ?? pagine.FirstOrDefault(x => string.Equals(x.Nome, chiave, StringComparison.OrdinalIgnoreCase))?.PageId
                ?? throw new ArgumentException($"Nessuna pagina «{chiave}» in questo progetto.");

            // Page entries are shown by page name and view entries by their view string.
            string NomeVoce(VoceMenu v) =>
                v.Pagina is not null ? pagine.First(x => x.PageId == v.Pagina).Nome : v.Vista!;
        });
}

/// <summary>Le ricette: i valori che si caricano insieme nel PLC, dichiarati col progetto.</summary>
public sealed class ImpostaRicettaTool : IToolHandler
{
    /// <summary>
    /// Stores and reads recipes by name for the project.
    /// </summary>
    private readonly BaseScadaStore _basi;
    /// <summary>
    /// Resolves tag names to tags when entries are read and maps tag ids back to names for the
    /// summary.
    /// </summary>
    private readonly ProgettoScadaStore _modello;

    public ToolDefinition Definition { get; }

    public ImpostaRicettaTool(BaseScadaStore basi, ProgettoScadaStore modello) { _basi = basi; _modello = modello;
        Definition = new ToolDefinition("scada_imposta_ricetta",
            "Dichiara una ricetta (o la riscrive): l'elenco dei valori che si caricano insieme nel PLC, con i limiti. Ogni voce è un tag numerico, del PLC e scrivibile, tutte sulla stessa CPU. Nel runtime la ricetta si carica dalla strada dei comandi: conferma dell'elenco intero, giornale, esito per ogni valore, nessuna ripetizione. I valori si danno con scada_imposta_record_ricetta.",
            EffectClass.LocalWrite,
            [
                new ToolParameter("nome", "string", "Nome della ricetta (lettere, cifre, trattino basso).", true),
                new ToolParameter("voci", "string", "JSON: [{\"tag\": \"Setpoint_Temperatura\", \"minimo\": 0, \"massimo\": 90, \"etichetta\": \"ricetta.temperatura\", \"unita\": \"°C\"}, …]", true),
                new ToolParameter("titolo", "string", "Chiave del testo da mostrare. Senza, il nome.", false),
                new ToolParameter("ruolo_scrittura", "string", "Chi la carica nel PLC: Operatore | Manutentore | Amministratore. Default Manutentore.", false),
                new ToolParameter("ruolo_modifica", "string", "Chi ne salva i valori sulla postazione. Default Manutentore.", false),
                new ToolParameter("togli_record", "boolean", "Toglie i record esistenti (servono se le voci cambiano). Default falso.", false),
            ]);
    }

    /// <summary>
    /// Returns an empty fingerprint for any arguments.
    /// </summary>
    public string TargetFingerprint(Zalvoro.V2.Core.Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
        => ArgomentiBase.Esegui(() =>
        {
            string progetto = ctx.Project.ProjectId;
            // 'voci' is mandatory and must be a JSON array; otherwise nothing is read or saved.
            JsonElement? dich = ArgomentiBase.Json(a, "voci") ?? throw new ArgumentException("Servono le voci della ricetta.");
            if (dich.Value.ValueKind != JsonValueKind.Array) throw new ArgumentException("'voci' dev'essere un elenco.");
            var voci = new List<VoceRicetta>();
            foreach (JsonElement v in dich.Value.EnumerateArray())
            {
                // Each entry must name a tag, resolved through ArgomentiBase.Tag against the
                // project model, and the entry stores the tag's id.
                Tag tag = ArgomentiBase.Tag(_modello, progetto, ArgomentiBase.Testo(v, "tag") ?? throw new ArgumentException("Una voce senza «tag»."));
                // Minimum and maximum are required for every entry. The unit falls back to the
                // tag's own unit, or to null when that is empty.
                voci.Add(new VoceRicetta(tag.TagId,
                    ArgomentiBase.Testo(v, "etichetta"),
                    ArgomentiBase.Numero(v, "minimo") ?? throw new ArgumentException($"La voce «{tag.Nome}» non ha il minimo: una ricetta senza limiti accetta anche il valore che ferma l'impianto."),
                    ArgomentiBase.Numero(v, "massimo") ?? throw new ArgumentException($"La voce «{tag.Nome}» non ha il massimo."),
                    ArgomentiBase.Testo(v, "unita") ?? (tag.Unita.Length > 0 ? tag.Unita : null)));
            }

            // Looks up the recipe with the same name, so calling again with that name rewrites it.
            string nome = Args.Str(a, "nome", null)!;
            RicettaScada? esistente = _basi.Ricetta(progetto, nome);
            // Existing records are carried over unless 'togli_record' is true. A new recipe always
            // starts with none.
            IReadOnlyList<RecordRicetta> record = Args.Bool(a, "togli_record", false) ? Array.Empty<RecordRicetta>() : esistente?.Record ?? Array.Empty<RecordRicetta>();

            // Title and both roles fall back to the existing recipe's values, then to
            // "Manutentore" for the roles. Each role is checked by ArgomentiBase.Ruolo.
            RicettaScada r = _basi.ImpostaRicetta(progetto, new RicettaScada(nome,
                Args.StrOrNull(a, "titolo") ?? esistente?.Titolo,
                ArgomentiBase.Ruolo(Args.Str(a, "ruolo_scrittura", esistente?.RuoloScrittura ?? "Manutentore"), "ruolo_scrittura"),
                ArgomentiBase.Ruolo(Args.Str(a, "ruolo_modifica", esistente?.RuoloModifica ?? "Manutentore"), "ruolo_modifica"),
                voci, record), ctx.Project.Revision);
            // Tag ids are mapped back to names for the summary. A tag no longer found in the model
            // shows as null.
            return new
            {
                r.Nome,
                voci = r.Voci.Select(v => new { tag = _modello.TagPerId(v.Tag)?.Nome, v.Minimo, v.Massimo, v.Unita }).ToArray(),
                record = r.Record.Count,
                scrittura = r.RuoloScrittura,
                modifica = r.RuoloModifica,
                nota = "Dichiarata nel progetto. Nessun valore è stato scritto in nessun PLC.",
            };
        });
}
