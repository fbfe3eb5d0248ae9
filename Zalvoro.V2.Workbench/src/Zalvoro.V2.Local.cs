/*
 * Exposes three tool handlers over a project's SCADA data. One lists the declared commands,
 * parameters, alarms and roles from the automation store, turning each tag id into a name through
 * the model store. The other two write the player theme through the base store. The theme tool
 * merges declared colours over the stored theme, and the logo tool sets or removes its logo. Both
 * start from the stored theme, or a dark default with no colours and no logo, so each keeps what
 * the other set, and both pass the project revision along with the new theme.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// Read-only listing that flattens each store record into an anonymous object, with enum values
/// written as their names so the JSON carries readable text.
/// </summary>
public sealed class ElencaAutomazioneTool : IToolHandler
{
    private readonly Zalvoro.V2.Engine.AutomazioneStore _automazione;
    private readonly Zalvoro.V2.Engine.ProgettoScadaStore _modello;

    public ToolDefinition Definition { get; }

    public ElencaAutomazioneTool(Zalvoro.V2.Engine.AutomazioneStore automazione, Zalvoro.V2.Engine.ProgettoScadaStore modello)
    {
        _automazione = automazione;
        _modello = modello;
        Definition = new ToolDefinition("scada_elenca_automazione",
            "Elenca comandi, parametri, allarmi e ruoli dichiarati nel progetto.",
            EffectClass.ReadOnlyAnalysis, Array.Empty<ToolParameter>());
    }

    /// <summary>
    /// Returns an empty fingerprint whatever the arguments.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    /// <summary>
    /// Every list is read for the same ProjectId, and ToArray materialises each one inside the
    /// result object.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
        => Task.FromResult(ToolResult.Success(new
        {
            comandi = _automazione.Comandi(ctx.Project.ProjectId).Select(c => new { c.ComandoId, c.Nome, genere = c.Genere.ToString(), tag = NomeTag(c.TagId), ruoloMinimo = c.RuoloMinimo.ToString() }).ToArray(),
            parametri = _automazione.Parametri(ctx.Project.ProjectId).Select(p => new { p.ParametroId, p.Nome, tag = NomeTag(p.TagId), p.Minimo, p.Massimo, p.Unita, p.Ritentivo, ruoloMinimo = p.RuoloMinimo.ToString() }).ToArray(),
            allarmi = _automazione.Allarmi(ctx.Project.ProjectId).Select(x => new { x.AllarmeId, x.Nome, tag = NomeTag(x.TagId), gravita = x.Gravita.ToString(), attivoQuando = x.AttivoQuando }).ToArray(),
            ruoli = _automazione.Ruoli(ctx.Project.ProjectId).Select(r => new { ruolo = r.Item1.ToString(), descrizione = r.Item2 }).ToArray(),
        }));

    /// <summary>
    /// When TagPerId yields no tag, the entry shows the placeholder text instead of failing the
    /// whole listing.
    /// </summary>
    private string NomeTag(string? tagId)
        => _modello.TagPerId(tagId)?.Nome ?? "(tag sparito)";
}

public sealed class ImpostaTemaTool : IToolHandler
{
    private readonly Zalvoro.V2.Engine.BaseScadaStore _basi;

    public ToolDefinition Definition { get; }

    public ImpostaTemaTool(Zalvoro.V2.Engine.BaseScadaStore basi)
    {
        _basi = basi;
        Definition = new ToolDefinition("scada_imposta_tema",
            "Imposta i colori del player d'impianto (Quaravia) per questo progetto. Si parte da "
            + "una base, «scuro» (i colori di sempre) o «chiaro», e si cambiano solo i colori "
            + "che servono. Colori: " + string.Join(", ", Tema.NomiColori) + ". "
            + "Solo #RRGGBB. Rifiuta testo illeggibile (contrasto sotto 4,5:1), stati che non si "
            + "staccano dallo sfondo (sotto 3:1) e stati che si confondono fra loro. "
            + "Il logo si imposta con scada_imposta_logo.",
            EffectClass.LocalWrite,
            new[]
            {
                new ToolParameter("base", "string", "scuro | chiaro. Se manca resta quella di prima (scuro per un tema nuovo).", false),
                new ToolParameter("colori", "string", "JSON: {\"accento\": \"#0b62d6\", \"fondo\": \"#10151b\", …}. Un colore a null torna quello della base.", false),
                new ToolParameter("togli_colori", "boolean", "Toglie tutti i colori dichiarati e torna alla base. Default falso.", false),
            });
    }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    /// <summary>
    /// Steps: read the current theme, pick the base, start the colours from either nothing or the
    /// stored set, apply the declared colours, save, then report both the declared and the resolved
    /// colours.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
        => ArgomentiBase.Esegui(() =>
        {
            var id = ctx.Project.ProjectId;
            // Si parte da quello che c'è: il logo resta, i colori pure, salvo
            // quelli dichiarati qui.
            var corrente = _basi.Tema(id) ?? new TemaScada(1, "scuro", null, null);
            // Without a "base" argument the stored base stays. The value is trimmed and
            // lowercased, so " Chiaro " becomes "chiaro".
            var baseTema = Args.Str(a, "base", corrente.Base).Trim().ToLowerInvariant();
            // Clearing happens before the "colori" object is applied. So togli_colori true
            // together with {"fondo": "#000000"} leaves only fondo declared.
            ColoriTema colori = Args.Bool(a, "togli_colori", false) ? new ColoriTema() : (corrente.Colori ?? new ColoriTema());
            if (ArgomentiBase.Json(a, "colori") is { } c)
            {
                // An array or a string is refused here, before any colour is touched.
                if (c.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("'colori' dev'essere un oggetto: {\"nome\": \"#rrggbb\"}.");
                foreach (var p in c.EnumerateObject())
                {
                    // Names go through Tema.NomeColore. An unknown name stops the whole call and
                    // lists the valid names.
                    var nome = Tema.NomeColore(p.Name) ?? throw new ArgumentException(
                        $"«{p.Name}» non è un colore del tema. Ci sono: {string.Join(", ", Tema.NomiColori)}.");
                    // A JSON null clears that colour back to the base. Strings are trimmed and
                    // lowercased, so "#0B62D6 " becomes "#0b62d6".
                    var valore = p.Value.ValueKind == JsonValueKind.Null
                        ? null : p.Value.GetString()?.Trim().ToLowerInvariant();
                    colori = Tema.Con(colori, nome, valore);
                }
            }
            // Un tema senza colori dichiarati resta quello di sempre: niente
            // scritto in più.
            var niente = Tema.NomiColori.All(n => Tema.Colore(colori, n) is null);
            // The logo is carried over unchanged from the current theme, and an all-empty colour
            // set is stored as null.
            var prossimo = new TemaScada(1, baseTema, niente ? null : colori, corrente.Logo);
            // The response is built from what the store returned, not from the theme that was
            // sent.
            var salvato = _basi.ImpostaTema(id, prossimo, ctx.Project.Revision);
            // The resolved colours are used with "!" for every name, so Risolti is expected to
            // fill each one from the base.
            var risolti = Tema.Risolti(salvato);
            // Il contrasto del testo sul fondo, perché si veda subito: è il
            // numero che decide la leggibilità.
            return new
            {
                tema = salvato.Base,
                colori = Tema.NomiColori.Where(n => Tema.Colore(salvato.Colori ?? new ColoriTema(), n) is not null)
                                        .ToDictionary(n => n, n => Tema.Colore(salvato.Colori, n)!),
                risolti = Tema.NomiColori.ToDictionary(n => n, n => Tema.Colore(risolti, n)!),
                contrastoTestoFondo = Math.Round(Tema.Contrasto(risolti.Testo, risolti.Fondo), 1),
                logo = salvato.Logo is null ? null : $"{salvato.Logo.Tipo} {salvato.Logo.Larghezza}×{salvato.Logo.Altezza}",
                nota = "Impostato nel progetto. Arriva al player con il prossimo pacchetto: nessun impianto è stato toccato.",
            };
        });
}

/// <summary>
/// Sets or removes the logo inside the stored theme, leaving the base and the colours as they were.
/// </summary>
public sealed class ImpostaLogoTool : IToolHandler
{
    private readonly Zalvoro.V2.Engine.BaseScadaStore _basi;

    public ToolDefinition Definition { get; }

    public ImpostaLogoTool(Zalvoro.V2.Engine.BaseScadaStore basi)
    {
        _basi = basi;
        Definition = new ToolDefinition("scada_imposta_logo",
            "Mette il logo del cliente nel tema del progetto: la testata del player e la pagina "
            + "d'accesso lo mostrano. PNG, JPEG o SVG, al massimo 64 KB; "
            + "PNG e JPEG al massimo 960×240 pixel. "
            + "L'SVG si ripulisce: un file con script, collegamenti o oggetti esterni si rifiuta.",
            EffectClass.LocalWrite,
            new[]
            {
                new ToolParameter("percorso", "string", "Il file, relativo alla cartella «lavoro» del progetto (o «originali» se lì non c'è).", false),
                new ToolParameter("togli", "boolean", "Toglie il logo. Default falso.", false),
            });
    }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
        => ArgomentiBase.Esegui(() =>
        {
            var id = ctx.Project.ProjectId;
            var corrente = _basi.Tema(id) ?? new TemaScada(1, "scuro", null, null);
            // Removal returns before "percorso" is read, so no path is needed to remove the logo.
            if (Args.Bool(a, "togli", false))
            {
                _basi.ImpostaTema(id, corrente with { Logo = null }, ctx.Project.Revision);
                return new { logo = (string?)null, nota = "Logo tolto dal tema del progetto." };
            }
            var percorso = Args.Str(a, "percorso");
            string? assoluto = null;
            // The "lavoro" folder is tried first and "originali" second. The first folder where
            // the file exists wins.
            foreach (var cartella in new[] { "lavoro", "originali" })
            {
                // A PolicyViolationException from ResolveInside is rethrown as an
                // ArgumentException with the same message. A refused path therefore ends the call
                // at "lavoro" without trying "originali".
                try { assoluto = ctx.Project.Workspace.ResolveInside(cartella, percorso); }
                catch (PolicyViolationException ex) { throw new ArgumentException(ex.Message); }
                if (File.Exists(assoluto)) break;
                // Reset so that a null after the loop means the file was found in neither folder.
                assoluto = null;
            }
            if (assoluto is null)
                throw new ArgumentException($"Nessun file «{percorso}» nelle cartelle «lavoro» e «originali» del progetto.");
            // Prepara returns either a prepared logo or an error message, and the message becomes
            // the argument error.
            var (logo, errore) = Logo.Prepara(File.ReadAllBytes(assoluto));
            if (logo is null) throw new ArgumentException(errore!);
            _basi.ImpostaTema(id, corrente with { Logo = logo }, ctx.Project.Revision);
            return new
            {
                logo = $"{logo.Tipo} {logo.Larghezza}×{logo.Altezza}",
                @byte = Convert.FromBase64String(logo.Base64).Length,
                sha256 = logo.Sha256,
                nota = logo.Tipo == "image/svg+xml"
                    ? "SVG ripulito: nel pacchetto va la forma ripulita, non il file originale."
                    : "Impostato nel progetto. Arriva al player con il prossimo pacchetto.",
            };
        });
}
