/*
 * Builds the project's SCADA package as a zip artifact without installing anything. ExecuteAsync
 * checks in a fixed order and stops at the first failure: the project has pages, the pages have no
 * defects, the optional bases have no defects, and no translations are missing. Contenuto then
 * checks each command chain again and gathers every package file and the tag-mapping hash.
 * Costruttore.Costruisci writes the zip, and ExecuteAsync records it as an Artifact and returns a
 * summary of the manifest. Command-chain or base violations and ArgumentException from the writer
 * come back as ToolResult.Failure instead of propagating.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Pacchetto;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// Costruisce il pacchetto SCADA del progetto come artefatto: prima controlla pagine, basi,
/// traduzioni e catene dei comandi, poi assembla tag, dispositivi, pagine, comandi, parametri,
/// allarmi, ruoli e testi. Non installa niente e non tocca nessun impianto.
/// </summary>
public sealed class CostruisciPacchettoTool : IToolHandler
{
    private readonly SinotticoStore _sinottico;
    private readonly ProgettoScadaStore _modello;
    private readonly AutomazioneStore _automazione;
    private readonly IClockSource _orologio;
    /// <summary>
    /// Optional; when null, base checks, base translation keys and base files are all skipped.
    /// </summary>
    private readonly BaseScadaStore? _basi;

    public CostruisciPacchettoTool(SinotticoStore sinottico, ProgettoScadaStore modello,
        AutomazioneStore automazione, IClockSource orologio, BaseScadaStore? basi = null)
    {
        _sinottico = sinottico;
        _modello = modello;
        _automazione = automazione;
        _orologio = orologio;
        _basi = basi;
        // All three parameters are optional; their defaults are applied in ExecuteAsync through
        // Args.
        Definition = new ToolDefinition("costruisci_pacchetto",
            "Costruisce il pacchetto SCADA del progetto: manifesto con versioni, driver, hash del " +
            "mapping e hash di ogni file, più il contenuto. Rifiuta di costruirlo se una pagina ha " +
            "difetti o se mancano traduzioni. Non installa niente e non tocca nessun impianto.",
            EffectClass.LocalWrite,
            new[]
            {
                new ToolParameter("runtime_minimo", "string",
                    "Versione minima del runtime che può aprirlo. Default 1.0.0.", false),
                new ToolParameter("revisione_plc", "string",
                    "La revisione del programma PLC a cui questo pacchetto corrisponde.", false),
                new ToolParameter("ignora_traduzioni", "boolean",
                    "Costruisce anche con traduzioni mancanti. Default falso.", false),
            });
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// Ignores both the project and the arguments, so it gives the same value on every call.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    /// <summary>
    /// Runs synchronously and wraps each outcome in Task.FromResult.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        var progetto = ctx.Project.ProjectId;

        // Controlli di CRITERI: si rifiuta di costruire un pacchetto non valido.
        var pagineProgetto = _sinottico.Pagine(progetto);
        // An empty project is rejected before any validation runs.
        if (pagineProgetto.Count == 0)
        {
            return Task.FromResult(ToolResult.Failure(
                "Nessuna pagina nel progetto: un pacchetto senza sinottico non serve a niente."));
        }

        // Defects from every page are pooled, and the message quotes at most five reasons; for
        // example, 7 defects give five reasons followed by "… e altri 2."
        var difetti = pagineProgetto.SelectMany(p => _sinottico.ValidaPagina(progetto, p.PageId)).ToList();
        if (difetti.Count > 0)
        {
            return Task.FromResult(ToolResult.Failure(
                $"{difetti.Count} difetti nelle pagine, non costruisco: " +
                string.Join("; ", difetti.Take(5).Select(d => d.Motivo)) +
                (difetti.Count > 5 ? $" … e altri {difetti.Count - 5}." : "")));
        }

        // Le basi dello SCADA: niente driver mancanti, niente tag senza metro, niente scala buttata.
        var difettiBase = _basi?.Ricontrolla(progetto);
        // Ricontrolla runs here and again inside Contenuto; this first call is what produces the
        // dedicated base message with the same five-item cap.
        if (difettiBase is not null && difettiBase.Count > 0)
        {
            return Task.FromResult(ToolResult.Failure(
                $"{difettiBase.Count} difetti nella base dello SCADA, non costruisco: " +
                string.Join("; ", difettiBase.Take(5)) +
                (difettiBase.Count > 5 ? $" … e altri {difettiBase.Count - 5}." : "")));
        }

        // Starts from the synopsis's own missing texts, which the base labels are then added to.
        var mancanti = _sinottico.TraduzioniMancanti(progetto).ToList();
        if (_basi is not null)
        {
            // Le diciture delle basi (nomi dei tab, i segni, le unità) vanno tradotte come quelle
            // del sinottico: nel pacchetto finale non ci sono più le basi da cui mancano.
            var poste = _sinottico.Testi(progetto).Select(t => (t.Chiave, t.Lingua.ToLowerInvariant()))
                .ToHashSet();
            foreach (var (chiave, testo) in _basi.ChiaviDiTesto(progetto))
                foreach (var l in Zalvoro.V2.Scada.Lingue.Tutte)
                    if (!poste.Contains((chiave, l.ToLowerInvariant())) &&
                        !mancanti.Any(m => m.Chiave == chiave && m.Lingua == l))
                        mancanti.Add(new TraduzioneMancante(chiave, l, testo));
        }
        // With ignora_traduzioni true the build goes on, and the count still appears in the result
        // as traduzioniMancanti.
        if (mancanti.Count > 0 && !Args.Bool(a, "ignora_traduzioni", false))
        {
            return Task.FromResult(ToolResult.Failure(
                $"{mancanti.Count} traduzioni mancanti: nel sinottico si vedrebbero come spazi vuoti. " +
                $"Prime: {string.Join(", ", mancanti.Take(5).Select(m => $"{m.Chiave}/{m.Lingua}"))}. " +
                "Riempile, oppure chiedi esplicitamente di ignorarle."));
        }

        // Read once and passed on, so QuantiTag and the mapping hash come from the same list.
        var tag = _modello.Tag(progetto);

        ContenutoPacchetto contenuto;
        try
        {
            // Contenuto throws InvalidOperationException for command-chain or base violations, and
            // its message becomes the failure text.
            contenuto = Contenuto(_sinottico, _modello, _automazione, ctx.Project, tag, _basi);
        }
        catch (InvalidOperationException ex)
        {
            return Task.FromResult(ToolResult.Failure(ex.Message));
        }

        // The file name depends only on the project revision, so rebuilding the same revision
        // targets the same path.
        var destinazione = ctx.Project.Workspace.ResolveInside("artefatti",
            $"pacchetto-{ctx.Project.Revision}.zip");
        EsitoCostruzione costruito;
        try
        {
            // The with-expression replaces the defaults that Contenuto sets; when the arguments
            // are absent, RuntimeMinimo stays "1.0.0" and RevisionePlc falls back to the project
            // revision.
            costruito = Costruttore.Costruisci(contenuto with
            {
                RuntimeMinimo = Args.Str(a, "runtime_minimo", "1.0.0"),
                RevisionePlc = Args.Str(a, "revisione_plc", ctx.Project.Revision),
            }, destinazione, "Zalvoro");
        }
        catch (ArgumentException ex)
        {
            return Task.FromResult(ToolResult.Failure(ex.Message));
        }

        // The id is a new GUID in "n" format (32 hex digits without hyphens), and the timestamp
        // comes from the injected clock.
        var artefatto = new Artifact(Guid.NewGuid().ToString("n"), ctx.Project.ProjectId, ctx.TaskId,
            Path.GetFileName(costruito.Percorso), "pacchetto", costruito.Sha256, costruito.Byte,
            WorkStage.Compiled,
            $"Pacchetto SCADA del progetto, revisione {costruito.Manifest.Revisione}: " +
            $"{costruito.Manifest.QuantiTag} tag, {costruito.Manifest.QuantePagine} pagine, " +
            $"lingue {string.Join("/", costruito.Manifest.Lingue)}, runtime minimo " +
            $"{costruito.Manifest.RuntimeMinimo}. " + "Costruito, non installato e non collaudato.",
            _orologio.Now);

        // The path is returned relative to the workspace, and the manifest is summarised with only
        // the asset count rather than the list.
        return Task.FromResult(ToolResult.Success(new
        {
            percorso = $"artefatti/{Path.GetFileName(costruito.Percorso)}",
            sha256 = costruito.Sha256,
            @byte = costruito.Byte,
            manifesto = new
            {
                versioneContratto = costruito.Manifest.VersioneContratto,
                revisione = costruito.Manifest.Revisione,
                runtimeMinimo = costruito.Manifest.RuntimeMinimo,
                driver = costruito.Manifest.Driver,
                mappingSha256 = costruito.Manifest.MappingSha256,
                revisionePlc = costruito.Manifest.RevisionePlc,
                lingue = costruito.Manifest.Lingue,
                ruoli = costruito.Manifest.Ruoli,
                quantiTag = costruito.Manifest.QuantiTag,
                quantePagine = costruito.Manifest.QuantePagine,
                quantiComandi = costruito.Manifest.QuantiComandi,
                quantiAllarmi = costruito.Manifest.QuantiAllarmi,
                asset = costruito.Manifest.Asset.Count,
            },
            traduzioniMancanti = mancanti.Count,
            nota = "Costruito, non installato e non collaudato. Due costruzioni dallo stesso progetto " +
                   "danno lo stesso sha256: serve a poter dire che il pacchetto in campo è esattamente " +
                   "questo. Il mappingSha256 prova il contratto dei tag, NON che nella CPU giri questo " +
                   "software.",
        }, null, new[] { artefatto }));
    }

    /// <summary>
    /// Assembla il contenuto dal modello: tag, dispositivi, pagine, comandi, parametri, allarmi,
    /// ruoli e testi, più i file delle basi.
    /// </summary>
    public static ContenutoPacchetto Contenuto(SinotticoStore sinottico, ProgettoScadaStore modello,
        AutomazioneStore automazione, Project progetto, IReadOnlyList<Tag> tag, BaseScadaStore? basi = null)
    {
        // Public and static so the content can be assembled without the tool instance; it still
        // refuses to build when any command or base violation is found.
        var id = progetto.ProjectId;
        var opzioni = new JsonSerializerOptions { WriteIndented = true };
        // A method-group delegate over TagPerId, shared by the validators and by the command
        // serialization below.
        Func<string, Tag?> perId = modello.TagPerId;
        var contratti = automazione.Contratti(id);

        // Un comando si collauda LEGGENDO la sua catena: se non c'è il tag di stato, o manca un
        // requisito, il pacchetto non si costruisce. È il rifiuto di criteri, non un automatismo.
        var violazioni = new List<string>();
        // All violations are collected before throwing, so one failure message lists every one of
        // them, joined by " · ".
        foreach (var c in automazione.Comandi(id))
        {
            var t = perId(c.TagId);
            // Commands without a recorded contract are checked against ContrattoComando.Nudo, the
            // same fallback used when serializing comandi.json.
            var contratto = contratti.GetValueOrDefault(c.ComandoId)
                            ?? ContrattoComando.Nudo(c.ComandoId, id, c.Revisione);
            // Takes the polling period of the first plant endpoint of the tag's device; it stays
            // null if the tag is unknown or the device has no plant endpoint.
            int? polling = null;
            if (t is not null)
                foreach (var r in modello.Recapiti(t.DeviceId))
                    if (r.Ambiente == Ambiente.Impianto) { polling = r.PollMs; break; }
            foreach (var d in Automazione.Comando(c, t))
                violazioni.Add($"comando '{c.Nome}' [{d.Campo}] {d.Motivo}");
            foreach (var d in Automazione.Contratto(c, contratto, t, perId, polling))
                violazioni.Add($"comando '{c.Nome}' [{d.Campo}] {d.Motivo}");
        }
        // Base defects join the same violation list, so here they are reported together with
        // command problems.
        if (basi is not null) violazioni.AddRange(basi.Ricontrolla(id));
        if (violazioni.Count > 0)
            throw new InvalidOperationException("Il pacchetto non e' stato costruito: " +
                string.Join(" · ", violazioni));

        // Sorting by name with ordinal comparison makes the file and the hash independent of store
        // order.
        var mappingTag = tag.OrderBy(t => t.Nome, StringComparer.Ordinal)
            .Select(t => new
            {
                t.Nome, t.Tipo, t.Indirizzo, dispositivo = t.DeviceId,
                accesso = t.Accesso.ToString(), origine = t.Origine.ToString(),
                scadutoDopo = t.ScadutoDopoMs, unita = t.Unita, decimali = t.Decimali,
            })
            .ToList();
        // Only name, type, address, device and access go into the hashed text, one line per tag
        // joined by "\n"; changing origin, timeout, unit or decimals leaves MappingSha256
        // unchanged.
        var testoMapping = string.Join("\n", mappingTag.Select(m =>
            $"{m.Nome}|{m.Tipo}|{m.Indirizzo}|{m.dispositivo}|{m.accesso}"));
        // Yields 64 lowercase hex characters.
        var hash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(testoMapping))).ToLowerInvariant();

        // Keys are archive paths compared ordinally; pages keep store order, while devices and
        // bindings are sorted.
        var file = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // Il mapping del protocollo è il campo indirizzo di ogni tag.
            ["progetto/tag.json"] = JsonSerializer.Serialize(mappingTag, opzioni),
            ["progetto/dispositivi.json"] = JsonSerializer.Serialize(modello.Dispositivi(id)
                .OrderBy(d => d.Nome, StringComparer.Ordinal).Select(d => DispositivoNelPacchetto(modello, d)), opzioni),
            ["progetto/pagine.json"] = JsonSerializer.Serialize(sinottico.Pagine(id).Select(p => new
            {
                id = p.PageId, nome = p.Nome, larghezza = p.Larghezza, altezza = p.Altezza,
                ordine = p.Ordine,
                oggetti = sinottico.Oggetti(p.PageId).Select(o => new
                {
                    id = o.ObjectId, genere = o.Genere, x = o.X, y = o.Y,
                    larghezza = o.Larghezza, altezza = o.Altezza, etichetta = o.EtichettaChiave,
                    legami = sinottico.Legami(o.ObjectId).OrderBy(l => l.Porta, StringComparer.Ordinal)
                        .Select(l => new
                        {
                            porta = l.Porta, tag = modello.TagPerId(l.TagId)?.Nome ?? "",
                        }).ToArray(),
                }).ToArray(),
            }), opzioni),
            ["progetto/comandi.json"] = JsonSerializer.Serialize(automazione.Comandi(id).Select(c =>
            {
                // Same fallback as during validation, so the serialized contract matches the one
                // that was checked.
                var k = contratti.GetValueOrDefault(c.ComandoId)
                        ?? ContrattoComando.Nudo(c.ComandoId, id, c.Revisione);
                // Maps an optional tag id to its name; a null id stays null, as does an id with no
                // tag.
                string? N(string? tagId) => tagId is null ? null : perId(tagId)?.Nome;
                return new
                {
                    nome = c.Nome, genere = c.Genere.ToString(), tag = perId(c.TagId)?.Nome ?? "",
                    ruoloMinimo = c.RuoloMinimo.ToString(), confermaChiave = c.ConfermaChiave,
                    contratto = new
                    {
                        innesco = N(k.TagInnescoId),
                        sequenza = N(k.TagSequenzaId),
                        ack = N(k.TagAckId),
                        argomento = N(k.TagArgomentoId),
                        esito = N(k.TagEsitoFisicoId),
                        esitoAttivoQuandoVero = k.EsitoFisicoAttivoQuandoVero,
                        finestraOsservazioneMs = k.FinestraOsservazioneMs,
                    },
                };
            }), opzioni),
            ["progetto/parametri.json"] = JsonSerializer.Serialize(automazione.Parametri(id).Select(p => new
            {
                nome = p.Nome, tag = modello.TagPerId(p.TagId)?.Nome ?? "",
                minimo = p.Minimo, massimo = p.Massimo, unita = p.Unita,
                ruoloMinimo = p.RuoloMinimo.ToString(), ritentivo = p.Ritentivo,
            }), opzioni),
            ["progetto/allarmi.json"] = JsonSerializer.Serialize(automazione.Allarmi(id).Select(x => new
            {
                nome = x.Nome, tag = modello.TagPerId(x.TagId)?.Nome ?? "",
                attivoQuando = x.AttivoQuando, gravita = x.Gravita.ToString(),
                testoChiave = x.TestoChiave, ackSeparatoDaReset = x.AckSeparatoDaReset,
            }), opzioni),
            ["progetto/ruoli.json"] = JsonSerializer.Serialize(automazione.Ruoli(id)
                .Select(r => new { ruolo = r.Item1.ToString(), utente = r.Item2 }), opzioni),
        };

        // Writes one text file per language with keys sorted ordinally; a key repeated within one
        // language makes ToDictionary throw ArgumentException, which ExecuteAsync does not catch
        // around this call.
        foreach (var lingua in Lingue.Tutte)
        {
            file[$"testi/{lingua}.json"] = JsonSerializer.Serialize(
                sinottico.Testi(id, lingua).OrderBy(t => t.Chiave, StringComparer.Ordinal)
                    .ToDictionary(t => t.Chiave, t => t.Valore, StringComparer.Ordinal), opzioni);
        }

        // Base files are added last, so a base path equal to one of the paths above replaces that
        // content.
        if (basi is not null)
        {
            foreach (var (percorso, testo) in basi.FileDelPacchetto(id))
                file[percorso] = testo;
        }

        // The counts come from fresh store reads, and drivers are deduplicated ignoring case,
        // keeping the first spelling met.
        return new ContenutoPacchetto(
            id, progetto.Name, progetto.Revision,
            RuntimeMinimo: "1.0.0",
            Driver: modello.Dispositivi(id).Select(d => d.Driver).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            MappingSha256: hash,
            RevisionePlc: progetto.Revision,
            Lingue: Lingue.Tutte,
            Ruoli: automazione.Ruoli(id).Select(r => r.Item1.ToString()).ToList(),
            QuantiTag: tag.Count,
            QuantePagine: sinottico.Pagine(id).Count,
            QuantiComandi: automazione.Comandi(id).Count,
            QuantiAllarmi: automazione.Allarmi(id).Count,
            File: file);
    }

    /// <summary>
    /// Only plant endpoints are exported; All is true on an empty list, so an S7 device without
    /// plant endpoints also takes the first shape.
    /// </summary>
    private static object DispositivoNelPacchetto(ProgettoScadaStore modello, Dispositivo d)
    {
        var recapiti = modello.Recapiti(d.DeviceId).Where(r => r.Ambiente == Ambiente.Impianto).ToList();
        // Forma invariata per i dispositivi S7 senza opzioni né parametri.
        if (d.Protocollo == "S7" && d.Opzioni is null &&
            recapiti.All(r => r.Parametri is null))
        {
            // This shape carries driver, rack and slot but no protocol, options or parameters.
            return new
            {
                id = d.DeviceId, nome = d.Nome, genere = d.Genere.ToString(), driver = d.Driver,
                articolo = d.Articolo, firmware = d.Firmware,
                recapiti = recapiti.Select(r => new
                {
                    host = r.Host, porta = r.Porta,
                    rack = r.Rack, slot = r.Slot, polling = r.PollMs, scadutoDopo = r.ScadutoDopoMs,
                }).ToArray(),
            };
        }
        // The general shape swaps driver, rack and slot for protocol, options and per-endpoint
        // parameters, each passed through Ordinato.
        return new
        {
            id = d.DeviceId,
            nome = d.Nome,
            genere = d.Genere.ToString(),
            protocollo = d.Protocollo,
            articolo = d.Articolo,
            firmware = d.Firmware,
            opzioni = Ordinato(d.Opzioni),
            recapiti = recapiti.Select(r => new
            {
                host = r.Host,
                porta = r.Porta,
                polling = r.PollMs,
                scadutoDopo = r.ScadutoDopoMs,
                parametri = Ordinato(r.Parametri),
            }).ToArray(),
        };
    }

    /// <summary>
    /// Null or empty maps give null, which omits nothing but writes null; otherwise an ordinally
    /// sorted copy keeps JSON key order stable between builds.
    /// </summary>
    internal static SortedDictionary<string, string>? Ordinato(
        IReadOnlyDictionary<string, string>? valori) =>
        valori is { Count: > 0 }
            ? new SortedDictionary<string, string>(valori.ToDictionary(x => x.Key, x => x.Value,
                StringComparer.Ordinal), StringComparer.Ordinal)
            : null;
}
