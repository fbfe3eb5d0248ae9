/*
 * Runs the native offline compile of one CPU device on the verified TIA working copy, then
 * cross-checks the result before returning it. ExecuteAsync needs a non-simulated environment that
 * implements ITiaHardwareEngineering, a working-copy session, and an id that matches exactly one
 * device. The bridge writes a report under prove/hardware, and the session is read again to
 * confirm it did not change. VerificaEsito and VerificaReport check the returned JSON. The report
 * on disk must match the declared hash, pass the same checks, and carry identical diagnostic
 * sections before session identity fields are added to the response.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Compilazione nativa del Device/DeviceItem CPU, sempre su una copia di lavoro. Non salva,
/// non scarica e non interroga il PLC.
/// </summary>
public sealed class TiaHardwareCompileTool : IToolHandler
{
    private readonly IAmbienteTia _ambiente;

    public TiaHardwareCompileTool(IAmbienteTia env)
    {
        _ambiente = env;
        Definition = new ToolDefinition(
            "tia_compila_hardware",
            "Compila OFFLINE il Device nativo della CPU (HW+SW) e separatamente il DeviceItem CPU (HW), sulla copia TIA verificata. Indica sempre id_dispositivo esatto da tia_elenca_dispositivi. Conserva errori, avvisi e report distinti: hardwareCompilato riguarda soltanto il DeviceItem CPU, non HMI o altri dispositivi fuori dal suo perimetro. Nessun download, lettura runtime, simulazione o manovra PLC; il salvataggio del progetto resta separato.",
            EffectClass.EngineeringOffline,
            new[] { new ToolParameter("id_dispositivo", "string",
                "Identificativo CPU esatto restituito da tia_elenca_dispositivi, obbligatorio anche con una sola CPU.", true) });
    }

    public ToolDefinition Definition { get; }

    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a)
    {
        // Ordinal copy of the base target attributes, so the flag below can be added without
        // changing the source dictionary.
        var attributi = new Dictionary<string, string>(Bersaglio.Di(_ambiente, p.ProjectId, a), StringComparer.Ordinal);
        // The working-copy flag is added only for a real environment whose attached session is a
        // working copy. Otherwise the key is absent.
        if (!_ambiente.Simulato)
        {
            var sessione = _ambiente.Attached(p.ProjectId);
            if (sessione is not null && sessione.IsWorkingCopy) attributi["copia_di_lavoro_verificata"] = "1";
        }
        return attributi;
    }

    public string TargetFingerprint(Project p, JsonElement a) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var projectId = ctx.Project.ProjectId;
            // Session snapshot taken before compiling. Its Fingerprint is compared after the
            // bridge returns.
            var tia = _ambiente.Require(projectId);
            // A simulated environment is refused even if it implements the hardware interface.
            if (_ambiente.Simulato || _ambiente is not ITiaHardwareEngineering nativo)
                throw new InvalidOperationException(
                    "Compilazione hardware nativa non disponibile: nessuna prova dedotta dal simulatore.");
            if (!tia.IsWorkingCopy)
                throw new InvalidOperationException(
                    "Per compilare l'hardware serve la copia TIA verificata: usa tia_prepara_copia.");
            var id = Args.Str(a, "id_dispositivo", "");
            if (string.IsNullOrWhiteSpace(id))
                throw new InvalidOperationException(
                    "Indica id_dispositivo esatto da tia_elenca_dispositivi, anche con una sola CPU.");
            // Exact ordinal match. Zero matches and duplicate ids are both rejected.
            var corrispondenze = _ambiente.Dispositivi(projectId).Count(d => string.Equals(d.Id, id, StringComparison.Ordinal));
            if (corrispondenze != 1)
                throw new InvalidOperationException(
                    "id_dispositivo assente o ambiguo nell'inventario corrente: rileggi tia_elenca_dispositivi.");
            // A new GUID in "N" form (32 hex digits) gives each run its own report file, so
            // earlier reports are never overwritten.
            var relativo = $"hardware/compilazione-{Guid.NewGuid().ToString("N")}.json";
            var fileProva = ctx.Project.Workspace.ResolveInside("prove", relativo);
            var esito = nativo.CompilaHardware(projectId, id, fileProva);
            // If the fingerprint changed or the session is no longer a working copy, the report
            // does not describe the current session.
            var aggiornato = _ambiente.Require(projectId);
            if (!aggiornato.IsWorkingCopy || tia.Fingerprint != aggiornato.Fingerprint)
                throw new InvalidOperationException(
                    "Sessione TIA cambiata durante la compilazione: il report non qualifica la sessione attuale.");
            // The bridge result is checked before the file is opened, so an inconsistent result
            // fails without reading the disk.
            VerificaEsito(esito, id, fileProva);
            // FileShare.Read lets others read the report but not write it while it is hashed and
            // parsed.
            using (var file = new FileStream(ctx.Project.Workspace.ResolveInside("prove", relativo),
                FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The hash is computed as lowercase hex and compared ordinally, so the declared
                // hash must also be lowercase.
                var hashDisco = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(file));
                if (!string.Equals(hashDisco, esito.GetProperty("provaHashSha256").GetString(), StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "Report compilazione hardware alterato o non corrispondente all'esito del ponte.");
                // Rewinds the stream, because hashing read it to the end.
                file.Position = 0;
                using var documento = JsonDocument.Parse(file);
                VerificaEsito(documento.RootElement, id, fileProva);
                foreach (var nome in new[] { "compilazioneDispositivo", "compilazioneHardware" })
                {
                    // Compared as raw JSON text, so even a formatting difference between the saved
                    // and returned sections is rejected.
                    var rapportoFile = documento.RootElement.GetProperty(nome).GetRawText();
                    if (rapportoFile !=
                        esito.GetProperty(nome).GetRawText())
                        throw new InvalidOperationException(
                            "Diagnostica restituita diversa dal report hardware salvato.");
                }
            }
            var restituito = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            // Clone gives each value its own backing, so it stays valid apart from the source
            // document.
            foreach (var p in esito.EnumerateObject()) restituito.Add(p.Name, p.Value.Clone());
            // Session identity fields overwrite any keys of the same name that the bridge
            // returned.
            restituito["pid"] = JsonSerializer.SerializeToElement(tia.Pid);
            restituito["percorsoProgetto"] = JsonSerializer.SerializeToElement(tia.ProjectPath);
            restituito["versioneTia"] = JsonSerializer.SerializeToElement(tia.Version);
            restituito["improntaSessione"] = JsonSerializer.SerializeToElement(tia.Fingerprint);
            return Task.FromResult(ToolResult.Success(restituito, Onesta.Provenienza(_ambiente, $"compilazione hardware offline PID {tia.Pid}")));
        }
        catch (Exception e) when (e is InvalidOperationException or Args.BadArgumentException or IOException
                                   or UnauthorizedAccessException or ArgumentException or KeyNotFoundException
                                   or JsonException or FormatException)
        {
            return Task.FromResult(ToolResult.Failure(e.Message));
        }
    }

    /// <summary>
    /// Missing properties make GetProperty throw KeyNotFoundException, and wrong value kinds make
    /// GetString, GetBoolean or GetInt32 throw InvalidOperationException. ExecuteAsync turns both
    /// into Failure. The result must name this device and this report path, with simulato,
    /// installato and collegamentoRuntime all false.
    /// </summary>
    private static void VerificaEsito(JsonElement e, string id, string prova)
    {
        if (e.ValueKind != JsonValueKind.Object
            || e.GetProperty("idDispositivo").GetString() != id
            || e.GetProperty("prova").GetString() != prova
            || e.GetProperty("simulato").GetBoolean() || e.GetProperty("installato").GetBoolean()
            || e.GetProperty("collegamentoRuntime").GetBoolean())
            throw new InvalidOperationException("Esito hardware privo del bersaglio offline e della provenienza richiesti.");
        var dispositivo = e.GetProperty("compilazioneDispositivo");
        var hardware = e.GetProperty("compilazioneHardware");
        VerificaReport(dispositivo, "Device_HW_SW", "Siemens.Engineering.HW.Device");
        VerificaReport(hardware, "CPUDeviceItem_HW", "Siemens.Engineering.HW.DeviceItem");
        // hardwareCompilato and the top-level counts follow only the CPU DeviceItem report, and
        // dispositivoCompilato follows the Device report. For example, if the device report has 2
        // errors and the hardware report has 0, then hardwareCompilato is true,
        // dispositivoCompilato is false and errori is 0.
        var ok = hardware.GetProperty("errori").GetInt32() == 0;
        if (e.GetProperty("hardwareCompilato").GetBoolean() != ok
            || e.GetProperty("dispositivoCompilato").GetBoolean() != (dispositivo.GetProperty("errori").GetInt32() == 0)
            || e.GetProperty("errori").GetInt32() != hardware.GetProperty("errori").GetInt32()
            || e.GetProperty("avvisi").GetInt32() != hardware.GetProperty("avvisi").GetInt32())
            throw new InvalidOperationException("Conteggi o qualificazione hardware incoerenti con il report CPU DeviceItem.");
    }

    /// <summary>
    /// Requires the expected API scope, object type and compile API, non-negative counts, and one
    /// of four states. Only "Error" is also required to have a positive error count.
    /// </summary>
    private static void VerificaReport(JsonElement r, string ambito, string tipo)
    {
        var stat = r.GetProperty("stato").GetString();
        if (r.GetProperty("ambitoApi").GetString() != ambito || r.GetProperty("tipoOggetto").GetString() != tipo
            || r.GetProperty("apiCompilazione").GetString() != "Siemens.Engineering.Compiler.ICompilable.Compile"
            || r.GetProperty("errori").GetInt32() < 0 || r.GetProperty("avvisi").GetInt32() < 0
            || stat is not ("Success" or "Information" or "Warning" or "Error")
            || stat == "Error" && r.GetProperty("errori").GetInt32() == 0)
            throw new InvalidOperationException("Report nativo di compilazione hardware incompleto: nessuna qualificazione ricavata da valori mancanti.");
    }
}
