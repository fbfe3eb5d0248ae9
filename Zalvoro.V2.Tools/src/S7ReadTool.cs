/*
 * Reads absolute addresses from the Siemens S7 CPU declared for the open project and reports the
 * declared connection and the S7 driver's metadata. Both tools look up the project's S7Connessione
 * by project id; without one, reading fails before any driver is obtained. The read tool parses
 * the «address:type» list, connects the project's driver only if it is not already connected,
 * reads every address in one call, and judges each sample against the connection's MaxSampleAge at
 * a single instant. The status tool never contacts the CPU.
 */
using Zalvoro.V2.Core;
using System.Text.Json;

namespace Zalvoro.V2.Tools;

/// <summary>
/// A quale CPU ci colleghiamo per il progetto aperto. <b>Senza questo, il prodotto non
/// parla con nessuna CPU</b>: il metodo non si indovina, e non ha senso presumere un
/// indirizzo.
/// </summary>
public sealed record S7Connessione(Drivers.S7Target Target, TimeSpan MaxSampleAge)
{
    /// <summary>
    /// Una lettura più vecchia di così non prova più lo <b>stato attuale</b>. Cinque
    /// secondi <b>è una</b> scelta del prodotto, non un limite trovato sull'hardware.
    /// </summary>
    public static TimeSpan FreschezzaPredefinita => TimeSpan.FromSeconds(5);
}

/// <summary>Legge da una CPU Siemens S7 collegata al <b>progetto aperto</b>.</summary>
public sealed class S7ReadTool(
    Func<string, S7Connessione?> connessione,
    Func<string, Drivers.IPlcReader> lettore,
    IClockSource clock) : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "s7_leggi",
        "Legge uno o più indirizzi assoluti da una CPU Siemens S7 collegata al progetto. " +
        "Formato: DB<n>.DBX<b>.<bit>, DB<n>.DBB/DBW/DBD<b>, M<b>.<bit>, MB/MW/MD<b>, e gli stessi per I e Q. " +
        "Ogni valore torna con qualità e istante: un campione scaduto non prova lo stato attuale.",
        EffectClass.ReadField,
        [new ToolParameter("indirizzi", "string",
            "Indirizzi separati da virgola, ciascuno come «indirizzo:tipo». Tipi: Bool, Byte, Int, " +
            "Word, DInt, DWord, Real. Esempio: «DB1.DBW0:Int, M10.3:Bool, DB1.DBD4:Real».", true)]);

    /// <summary>
    /// Joins project id, the target description (or "assente" when no connection is declared) and
    /// the raw address string, so a different CPU or a different address list gives a different
    /// fingerprint.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement a) =>
        Fingerprint.Of([project.ProjectId, connessione(project.ProjectId)?.Target.Describe() ?? "assente",
                        Args.Str(a, "indirizzi", "")]);

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        var conn = connessione(ctx.Project.ProjectId);
        if (conn is null)
            return ToolResult.Failure("Nessuna connessione S7 dichiarata per questo progetto. " +
                                      "Va configurata indicando indirizzo, rack e slot della CPU: il prodotto non la indovina.");

        var richieste = new List<(string, Drivers.PlcDataType)>();
        // Entries are trimmed and empty ones dropped, so "DB1.DBW0:Int, ,M10.3:Bool" yields two
        // requests.
        foreach (var voce in Args.Str(a, "indirizzi", null)
                     .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at most once means only the first colon separates address from type;
            // "M10.3:Bool:x" gives the type "Bool:x", which then fails parsing.
            var indirizzo = voce.Split(':', 2, StringSplitOptions.TrimEntries);
            // One malformed entry fails the whole call before anything is read.
            if (indirizzo.Length != 2)
                return ToolResult.Failure($"«{voce}» non è nella forma «indirizzo:tipo». Esempio: DB1.DBW0:Int");
            var ammessi = Drivers.DriverRegistry.S7.SupportedTypes;
            // Parsing ignores case, so "real" is accepted; a value that parses but is not in the
            // S7 driver's supported types is rejected as well.
            if (!Enum.TryParse<Drivers.PlcDataType>(indirizzo[1], ignoreCase: true, out var t) || !ammessi.Contains(t))
                return ToolResult.Failure($"Tipo «{indirizzo[1]}» sconosciuto. Ammessi: {string.Join(", ", ammessi)}.");
            richieste.Add((indirizzo[0], t));
        }
        // Reached when the argument held only separators or blanks, for example " , ".
        if (richieste.Count == 0) return ToolResult.Failure("Nessun indirizzo indicato.");

        var driver = lettore(ctx.Project.ProjectId);
        // Only a failed connection is turned into a failure here; a connection already open is
        // reused as is.
        try { if (!driver.IsConnected) await driver.ConnectAsync(ct); }
        catch (Exception ex)
        {
            return ToolResult.Failure($"Collegamento alla CPU {conn.Target.Describe()} non riuscito: {ex.Message}. " +
                                      $"Senza campione non si può affermare lo stato attuale.");
        }

        var letti = await driver.ReadManyAsync(richieste, ct);
        // The clock is read after the read completes, so every sample's freshness is judged
        // against the same moment.
        var adesso = clock.Now;
        // The value is cast to object? so every sample's value field has a single type in the
        // anonymous projection.
        var valori = letti.Select(c => new
        {
            indirizzo = c.Address, tipo = c.DataType.ToString(), valore = (object?)c.Value,
            qualita = c.Quality.ToString(), campionato = c.CapturedAt,
            provaLoStatoAttuale = c.ToProvenance(conn.MaxSampleAge).ProvesCurrentState(adesso),
            errore = c.Error
        }).ToArray();
        var validi = valori.Count(v => v.provaLoStatoAttuale);

        // The overall provenance is Good only when every value proves the current state; with 3 of
        // 4 valid it is Uncertain and the summary reads "3 valori su 4 provano lo stato attuale".
        return ToolResult.Success(
            new
            {
                cpu = conn.Target.Describe(),
                valori,
                riassunto = $"{validi} valori su {valori.Length} provano lo stato attuale",
                nota = "Driver S7 qualificato su banco, non su hardware reale: la lettura è reale, ma il " +
                       "comportamento con questa CPU non è ancora stato provato. I valori con qualità diversa " +
                       "da Good, o scaduti, non vanno usati come misura."
            },
            new Provenance(SourceKind.Plc, "S7 " + conn.Target.Describe(), adesso, null, null,
                           validi == valori.Length ? SampleQuality.Good : SampleQuality.Uncertain,
                           conn.MaxSampleAge));
    }
}

/// <summary>
/// Dice se il progetto aperto ha una CPU collegata, con quali parametri, e <b>fino a
/// dove è stato provato</b> il driver S7.
/// </summary>
public sealed class S7StatoTool(Func<string, S7Connessione?> connessione) : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "s7_stato_connessione",
        "Dice se il progetto ha una CPU S7 dichiarata, con quali parametri, e fino a dove il driver è stato provato.",
        EffectClass.Descriptive, []);

    /// <summary>
    /// The fingerprint is the same empty string for every project and every argument set.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // Only the declared configuration and registry metadata are read; no driver is created or
        // connected.
        var conn = connessione(ctx.Project.ProjectId);
        var d = Drivers.DriverRegistry.S7;
        // The write message depends only on whether a connection is declared, not on the CPU or
        // the driver.
        return Task.FromResult(ToolResult.Success(new
        {
            connessioneDichiarata = conn is not null,
            cpu = conn?.Target.Describe(),
            valoriMax = conn?.MaxSampleAge.ToString(),
            driverS7 = new
            {
                protocollo = d.Protocol, driver = d.Library + " " + d.LibraryVersion, licenza = d.License,
                qualifica = d.Qualification.ToString(), provato = d.QualificationEvidence,
                indirizzamento = d.AddressFormat, limiti = d.Limits
            },
            scritturaReale = conn is null
                ? "Nessuna CPU dichiarata: gli strumenti di campo lavorano sul sistema simulato."
                : "La scrittura verso questa CPU non è disponibile in questa consegna: il percorso di scrittura " +
                  "reale non è qualificato."
        }));
    }
}
