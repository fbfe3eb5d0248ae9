/*
 * Replays a task-event log in order to decide which recorded evidence still holds for the current
 * project state. It covers the PLC software compile, the hardware compile, an optional HMI panel
 * compile, the PLCSIM test, the project save and the archive. Every tool request is stored with a
 * snapshot of four revision counters. Later start, completion, failure and indeterminate events
 * are matched back to that request by conversation and call id. Any engineering step bumps
 * counters and resets dependent evidence to a redo status, so a result counts only if its counter
 * has not moved since the request. Result JSON is checked field by field, and the final statuses
 * are returned with fixed caveat texts.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

public static class VerificaConsegnaEngineering
{
    /// <summary>
    /// Events are processed strictly in list order, because each status is overwritten by the
    /// latest qualifying event. cpu and hmi are the device ids that compile calls must target, and
    /// an empty hmi means no panel is expected.
    /// </summary>
    public static RiscontroConsegna Valuta(IReadOnlyList<TaskEvent> eventi, string cpu, string hmi = "")
    {
        var plc = new ProvaConsegna("non_verificato", null, null); var hardware = new ProvaConsegna("non_verificato", null, null);
        // With an empty hmi the panel stays "non_richiesto", because every later panel update also
        // requires hmi.Length > 0.
        var pannello = new ProvaConsegna(hmi.Length == 0 ? "non_richiesto" : "non_verificato", null, null);
        var simulazione = new ProvaConsegna("non_verificata", null, null);
        // RegistraModifica raises these counters, and each request stores their values. A result
        // is accepted only while the relevant counter still equals its stored value.
        long revPlc = 0, revHmi = 0, revSimulazione = 0, revConsegna = 0;
        var salvataggio = new ProvaConsegna("non_verificato", null, null);
        var archivio = new ProvaArchivioConsegna("non_verificato", null, null, null, null, null);
        // Holds the project path of the last confirmed save; an archive is accepted only when it
        // names this same path, and engineering steps clear it.
        var percorsoSalvato = "";
        // The key includes TaskId, so equal call ids from different conversations stay apart; a
        // repeated key overwrites the earlier request.
        var richieste = new Dictionary<(string Conversazione, string Chiamata), RichiestaRegistrata>();

        foreach (var evento in eventi)
        {
            if (evento.Kind == TaskEventKind.ToolCallRequested)
            {
                var richiesta = evento.Payload<ToolCallRequestedPayload>();
                // RegistraModifica runs before the snapshot, so the stored counters already
                // include this request's own bump. For example, requesting tia_compila raises
                // revConsegna but not revPlc, so a compile requested at revPlc 4 still counts if
                // nothing raises revPlc before it completes.
                RegistraModifica(richiesta, evento);
                richieste[(evento.TaskId, richiesta.CallId)] = new(richiesta,
                    revPlc, revHmi, revSimulazione, revConsegna);
                continue;
            }
            if (evento.Kind == TaskEventKind.ToolCallStarted)
            {
                var avvio = evento.Payload<ToolCallStartedPayload>();
                // Start events for unknown call ids, or with a tool name differing from the
                // request, are ignored. A matching start of an engineering tool counts as another
                // modification.
                if (RichiestaVerificata(evento, avvio.CallId, avvio.ToolName,
                        out var presentazione))
                    RegistraModifica(presentazione.Chiamata, evento);
                continue;
            }
            if (evento.Kind == TaskEventKind.ToolCallCompleted)
            {
                var completata = evento.Payload<ToolCallCompletedPayload>();
                if (!RichiestaVerificata(evento, completata.CallId, completata.ToolName,
                        out var richiesta))
                    continue;
                // Completing an engineering tool is also a modification. For example, a
                // tia_compila completion bumps revConsegna and resets the save to "da_salvare"
                // before its own result is read below.
                RegistraModifica(richiesta.Chiamata, evento);
                // Only these tools have their ResultJson parsed; a malformed result makes
                // JsonDocument.Parse throw and aborts the whole evaluation.
                if (completata.ToolName is "tia_compila" or "tia_compila_hardware" or "tia_hmi_compila" or "plcsim_esegui_prova" or "tia_salva_progetto" or "tia_archivia_progetto")
                {
                    using var documento = JsonDocument.Parse(completata.ResultJson);
                    var r = documento.RootElement;
                    // A save counts only if no engineering request, start or outcome occurred
                    // between its request and this completion.
                    if (completata.ToolName == "tia_salva_progetto"
                        && richiesta.Consegna == revConsegna)
                    {
                        // The local named simulato is true only when the result's "simulato" field
                        // is the JSON value false; a missing or non-boolean field fails the check.
                        var simulato = r.TryGetProperty("simulato", out var s)
                            && s.ValueKind == JsonValueKind.False;
                        var salvatoDopoApertura = r.TryGetProperty("salvato", out var app)
                            && app.ValueKind == JsonValueKind.True;
                        var salvatoRegistrata = r.TryGetProperty("giaSalvato", out var reg)
                            && reg.ValueKind == JsonValueKind.True;
                        percorsoSalvato = r.TryGetProperty("percorso", out var pr)
                            && pr.ValueKind == JsonValueKind.String
                            ? pr.GetString() ?? "" : "";
                        // Example: simulato false, giaSalvato true and percorso "C:\\p.ap17" give
                        // "salvato_nel_registro". The same result with an empty percorso gives
                        // "non_confermato".
                        salvataggio = new(simulato && (salvatoDopoApertura || salvatoRegistrata)
                            && percorsoSalvato.Length > 0
                            ? "salvato_nel_registro" : "non_confermato",
                            evento.Seq, evento.TaskId);
                    }
                    if (completata.ToolName == "tia_archivia_progetto"
                        && richiesta.Consegna == revConsegna)
                    {
                        // An archive is confirmed only on top of a confirmed save in the same
                        // revision and for the same path. It also needs the expected API name, a
                        // positive byte count, a 64-hex-digit sha256 and a non-blank archive path.
                        var archiviato = salvataggio.Stato == "salvato_nel_registro"
                            && TestoUguale(r, "progetto", percorsoSalvato)
                            && TestoUguale(r, "api", "Siemens.Engineering.Project.Archive")
                            && r.TryGetProperty("simulato", out var sim)
                            && sim.ValueKind == JsonValueKind.False
                            && r.TryGetProperty("archiviato", out var arc)
                            && arc.ValueKind == JsonValueKind.True
                            && r.TryGetProperty("byte", out var byt)
                            && byt.ValueKind == JsonValueKind.Number
                            && byt.TryGetInt64(out var dimensione) && dimensione > 0
                            && r.TryGetProperty("sha256", out var sha)
                            && sha.ValueKind == JsonValueKind.String
                            && Regex.IsMatch(sha.GetString() ?? "", "^[a-fA-F0-9]{64}$")
                            && r.TryGetProperty("archivio", out var archivioIndicato)
                            && archivioIndicato.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(archivioIndicato.GetString());
                        // GetProperty cannot fail here, since the condition above already checked
                        // each property and its kind.
                        archivio = archiviato ? new(
                            "archiviato_nel_registro", evento.Seq, evento.TaskId,
                            r.GetProperty("archivio").GetString(),
                            r.GetProperty("byte").GetInt64(),
                            r.GetProperty("sha256").GetString())
                            : new("non_confermato", evento.Seq, evento.TaskId,
                            null, null, null);
                    }
                    // The PLC and hardware compiles count only if no PLC-changing step happened
                    // since the request and the call's id_dispositivo equals cpu; a call without
                    // an id is rejected here.
                    if (completata.ToolName == "tia_compila"
                        && richiesta.Plc == revPlc
                        && Bersaglio(richiesta.Chiamata, cpu))
                        plc = Compilazione(evento, r);
                    else if (completata.ToolName == "tia_compila_hardware"
                        && richiesta.Plc == revPlc
                        && Bersaglio(richiesta.Chiamata, cpu))
                        hardware = CompilazioneHardware(evento, r);
                    else if (completata.ToolName == "tia_hmi_compila" && hmi.Length > 0
                        && richiesta.Hmi == revHmi && Bersaglio(richiesta.Chiamata, hmi))
                        pannello = Compilazione(evento, r);
                    else if (completata.ToolName == "plcsim_esegui_prova"
                        && richiesta.Simulazione == revSimulazione)
                    {
                        // When "esito" is absent, the root itself is inspected, so
                        // "programmaAvviato" may sit in either place.
                        var esito = r.TryGetProperty("esito", out var e) ? e : r;
                        var avviata = esito.ValueKind == JsonValueKind.Object
                            && esito.TryGetProperty("programmaAvviato", out var a) && a.ValueKind == JsonValueKind.True;
                        // "superata" is always read from the root, even when a nested "esito"
                        // object is present.
                        var superata = r.TryGetProperty("superata", out var s) && s.ValueKind == JsonValueKind.True;
                        simulazione = new(avviata && superata
                            ? "prova_programma_da_correlare_a_cpu_e_revisione"
                            : "nessuna_prova_funzionale_superata", evento.Seq, evento.TaskId);
                    }
                }
                continue;
            }
            if (evento.Kind == TaskEventKind.ToolCallFailed)
            {
                var fallita = evento.Payload<ToolCallFailedPayload>();
                if (!RichiestaVerificata(evento, fallita.CallId, fallita.ToolName,
                        out var richiesta))
                    continue;
                RegistraModifica(richiesta.Chiamata, evento);
                // Save and archive failures are not gated on revConsegna. A failed save also drops
                // the archive back to "non_verificato", since no save can back it.
                if (fallita.ToolName == "tia_salva_progetto")
                {
                    salvataggio = new("fallita", evento.Seq, evento.TaskId);
                    archivio = new("non_verificato", evento.Seq, evento.TaskId,
                        null, null, null);
                }
                if (fallita.ToolName == "tia_archivia_progetto")
                    archivio = new("fallita", evento.Seq, evento.TaskId,
                        null, null, null);
                if (fallita.ToolName == "tia_compila"
                    && richiesta.Plc == revPlc
                    && Bersaglio(richiesta.Chiamata, cpu))
                    plc = new("fallita", evento.Seq, evento.TaskId);
                else if (fallita.ToolName == "tia_compila_hardware"
                    && richiesta.Plc == revPlc
                    && Bersaglio(richiesta.Chiamata, cpu))
                    hardware = new("fallita", evento.Seq, evento.TaskId);
                else if (fallita.ToolName == "tia_hmi_compila" && hmi.Length > 0
                    && richiesta.Hmi == revHmi && Bersaglio(richiesta.Chiamata, hmi))
                    pannello = new("fallita", evento.Seq, evento.TaskId);
                else if (fallita.ToolName is "plcsim_prepara_memoria" or "plcsim_esegui_prova"
                    && richiesta.Simulazione == revSimulazione)
                    simulazione = new("bloccata_o_fallita", evento.Seq, evento.TaskId);
                continue;
            }
            if (evento.Kind == TaskEventKind.ToolCallIndeterminate)
            {
                var esitoIncerto = evento.Payload<ToolCallIndeterminatePayload>();
                if (!RichiestaVerificata(evento, esitoIncerto.CallId, esitoIncerto.ToolName,
                        out var richiesta))
                    continue;
                RegistraModifica(richiesta.Chiamata, evento);
                // Mirrors the failure branch, recording "esito_incerto" instead of "fallita";
                // uncertain simulation steps collapse into the same "bloccata_o_fallita" status.
                if (esitoIncerto.ToolName == "tia_salva_progetto")
                {
                    salvataggio = new("esito_incerto", evento.Seq, evento.TaskId);
                    archivio = new("non_verificato", evento.Seq, evento.TaskId,
                        null, null, null);
                }
                if (esitoIncerto.ToolName == "tia_archivia_progetto")
                    archivio = new("esito_incerto", evento.Seq, evento.TaskId,
                        null, null, null);
                if (esitoIncerto.ToolName == "tia_compila"
                    && richiesta.Plc == revPlc
                    && Bersaglio(richiesta.Chiamata, cpu))
                    plc = new("esito_incerto", evento.Seq, evento.TaskId);
                else if (esitoIncerto.ToolName == "tia_compila_hardware"
                    && richiesta.Plc == revPlc
                    && Bersaglio(richiesta.Chiamata, cpu))
                    hardware = new("esito_incerto", evento.Seq, evento.TaskId);
                else if (esitoIncerto.ToolName == "tia_hmi_compila" && hmi.Length > 0
                    && richiesta.Hmi == revHmi && Bersaglio(richiesta.Chiamata, hmi))
                    pannello = new("esito_incerto", evento.Seq, evento.TaskId);
                else if (esitoIncerto.ToolName is "plcsim_prepara_memoria" or "plcsim_esegui_prova"
                    && richiesta.Simulazione == revSimulazione)
                    simulazione = new("bloccata_o_fallita", evento.Seq, evento.TaskId);
                continue;
            }
        }
        // The fixed caveat texts travel with every report, whatever statuses were reached.
        return new(plc, pannello, simulazione,
        [
            "Il rapporto riguarda gli esiti registrati in tutte le conversazioni della commessa, nell'ordine globale; non rileva modifiche esterne in TIA.",
            "La compilazione software non prova compilazione hardware, binding HMI, temporizzazioni o comportamento della macchina.",
            "La prova hardware distingue CPUDeviceItem_HW da Device_HW_SW e conserva errori e avvisi di entrambi; il solo Device_HW_SW non la sostituisce. La CPU compilata non prova l'intero progetto hardware o altri dispositivi.",
            "Un piano FAT predisposto o uno script eseguito con successo non diventano una simulazione PLC.",
            "Salvataggio e archivio sono riscontri nel registro della revisione corrente: non provano un ripristino. Dopo modifiche o compilazioni richiedono nuove evidenze.",
            "Export e readback richiedono confronto dei contenuti, binding, eventi e navigazione: la loro semplice presenza non prova correttezza funzionale.",
            "Correlare ogni prova dinamica a CPU, revisione, memoria e casi eseguiti; nessuna verifica in campo è dedotta."
        ],
        false, hardware, salvataggio, archivio);

        // Treats the tool call as a change to the project and invalidates the evidence it affects.
        // It is called once for each matched request, start, completion, failure and indeterminate
        // event.
        void RegistraModifica(
            ToolCallRequestedPayload r, TaskEvent e)
        {
            string[] engineering =
            [
                "tia_crea_progetto", "tia_aggiungi_dispositivo", "tia_inserisci_modulo",
                "tia_adotta_candidato_db", "tia_collega", "tia_prepara_copia",
                "tia_importa_blocco", "tia_applica_tag", "tia_prepara_candidato_db",
                "tia_hmi_importa", "tia_compila", "tia_compila_hardware",
                "tia_hmi_compila"
            ];
            // Any engineering tool, compiles included, makes the current save and archive stale
            // and forgets the saved path.
            if (engineering.Contains(r.ToolName))
            {
                revConsegna++;
                salvataggio = new("da_salvare", e.Seq, e.TaskId);
                archivio = new("da_ricreare", e.Seq, e.TaskId, null, null, null);
                percorsoSalvato = "";
            }

            var logica = new[]
            {
                "tia_crea_progetto", "tia_aggiungi_dispositivo", "tia_inserisci_modulo",
                "tia_adotta_candidato_db", "tia_collega", "tia_prepara_copia"
            };
            var contenutoPlc = new[] { "tia_importa_blocco", "tia_applica_tag", "tia_prepara_candidato_db" };
            // Structural tools always invalidate PLC, hardware and simulation. PLC content tools
            // do so only when aimed at cpu, and an absent or empty id_dispositivo counts as aimed
            // at it because senzaIdInvalida is true.
            if (logica.Contains(r.ToolName)
                || (contenutoPlc.Contains(r.ToolName) && Bersaglio(r, cpu, true)))
            {
                revPlc++; revSimulazione++;
                plc = new("da_ricompilare", e.Seq, e.TaskId);
                simulazione = new("da_ripetere", e.Seq, e.TaskId);
                hardware = new("da_ricompilare", e.Seq, e.TaskId);
                // A PLC change also invalidates the panel when an HMI is expected, since its
                // compile depends on the PLC.
                if (hmi.Length > 0)
                {
                    revHmi++;
                    pannello = new("da_ricompilare", e.Seq, e.TaskId);
                }
            }
            else if (r.ToolName == "tia_hmi_importa" && hmi.Length > 0 && Bersaglio(r, hmi, true))
            {
                revHmi++;
                pannello = new("da_ricompilare", e.Seq, e.TaskId);
            }
        }

        // Succeeds only if the call was requested in the same conversation under the same tool
        // name, and returns the stored request with its counter snapshot.
        bool RichiestaVerificata(
            TaskEvent evento, string callId, string toolName,
            out RichiestaRegistrata richiesta)
            => richieste.TryGetValue((evento.TaskId, callId), out richiesta!)
                && richiesta.Chiamata.ToolName == toolName;
    }

    /// <summary>
    /// The stored request plus the values of revPlc, revHmi, revSimulazione and revConsegna right
    /// after the request was registered.
    /// </summary>
    private sealed record RichiestaRegistrata(
        ToolCallRequestedPayload Chiamata, long Plc, long Hmi, long Simulazione,
        long Consegna);

    /// <summary>
    /// Reports whether the call's id_dispositivo names atteso. senzaIdInvalida chooses the answer
    /// when the id is absent, null, empty or whitespace.
    /// </summary>
    private static bool Bersaglio(ToolCallRequestedPayload r, string atteso,
        bool senzaIdInvalida = false)
    {
        using var d = JsonDocument.Parse(r.ArgumentsJson);
        if (!d.RootElement.TryGetProperty("id_dispositivo", out var v)
            || v.ValueKind == JsonValueKind.Null)
            return senzaIdInvalida;
        // Only the argument is trimmed, and the comparison is ordinal. For example, " PLC_1 "
        // matches "PLC_1", but "plc_1" does not. A non-string id value makes GetString throw.
        var id = v.GetString()?.Trim();
        return string.IsNullOrEmpty(id)
            ? senzaIdInvalida
            : string.Equals(id, atteso, StringComparison.Ordinal);
    }

    /// <summary>
    /// Turns a software or HMI compile result into a status. A result without a boolean "simulato"
    /// is rejected first, then a synthetic one, and only a real result is read for its error count.
    /// </summary>
    private static ProvaConsegna Compilazione(TaskEvent e, JsonElement r)
    {
        if (!r.TryGetProperty("simulato", out var sim)
            || sim.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return new("provenienza_non_verificata", e.Seq, e.TaskId);
        if (sim.ValueKind == JsonValueKind.True)
            return new("esito_sintetico_non_TIA_reale", e.Seq, e.TaskId);
        if (!r.TryGetProperty("errori", out var err) || err.ValueKind != JsonValueKind.Number
            || !err.TryGetInt32(out var n))
            return new("esito_non_interpretabile", e.Seq, e.TaskId);
        int? avvisi = r.TryGetProperty("avvisi", out var avv)
            && avv.ValueKind == JsonValueKind.Number && avv.TryGetInt32(out var a) ? a : null;
        // Example: errori 0 and avvisi 3 give "compilata_nel_registro" with 0 and 3. Errori 2
        // gives "fallita". A missing avvisi is kept as null.
        return new(n == 0 ? "compilata_nel_registro" : "fallita",
            e.Seq, e.TaskId, n, avvisi);
    }

    /// <summary>
    /// Applies the same provenance gates, then requires two consistent diagnostic reports: one for
    /// the CPU device item and one for the whole device.
    /// </summary>
    private static ProvaConsegna CompilazioneHardware(TaskEvent e, JsonElement r)
    {
        if (!r.TryGetProperty("simulato", out var sim)
            || sim.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return new("provenienza_non_verificata", e.Seq, e.TaskId);
        if (sim.ValueKind == JsonValueKind.True)
            return new("esito_sintetico_non_TIA_reale", e.Seq, e.TaskId);
        if (!r.TryGetProperty("hardwareCompilato", out var hw)
            || hw.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !r.TryGetProperty("dispositivoCompilato", out var dev)
            || dev.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return new("esito_non_interpretabile", e.Seq, e.TaskId);
        // The top-level errori and avvisi must equal the CPU report's counts. Each boolean flag
        // must be true exactly when its report has zero errors; otherwise the result is
        // "esito_non_interpretabile".
        if (!ReportCompilazione(r, "compilazioneHardware",
                "CPUDeviceItem_HW", "Siemens.Engineering.HW.DeviceItem", out var cpu)
            || !ReportCompilazione(r, "compilazioneDispositivo",
                "Device_HW_SW",
                "Siemens.Engineering.HW.Device", out var dispositivo)
            || !r.TryGetProperty("errori", out var err) || err.ValueKind != JsonValueKind.Number || !err.TryGetInt32(out var n)
            || n != cpu.Errori || !r.TryGetProperty("avvisi", out var avv)
            || avv.ValueKind != JsonValueKind.Number || !avv.TryGetInt32(out var a) || a != cpu.Avvisi
            || hw.ValueKind == JsonValueKind.True != (cpu.Errori == 0)
            || dev.ValueKind == JsonValueKind.True != (dispositivo.Errori == 0))
            return new("esito_non_interpretabile", e.Seq, e.TaskId);
        // CPU errors dominate. Example: CPU 0 errors, device 0 errors with 2 warnings, or a
        // "Warning" level, gives "hardware_cpu_compilato_dispositivo_con_avvisi".
        var stato = cpu.Errori != 0 ? "fallita"
            : dispositivo.Errori != 0 ? "hardware_cpu_compilato_dispositivo_da_correggere"
            : dispositivo.Avvisi != 0 || dispositivo.Stato == "Warning"
                ? "hardware_cpu_compilato_dispositivo_con_avvisi" : "compilata_nel_registro";
        return new(stato, e.Seq, e.TaskId, cpu.Errori, cpu.Avvisi, dispositivo);
    }

    /// <summary>
    /// Reads one nested compile report and returns false, with report null, on the first missing or
    /// mismatching field.
    /// </summary>
    private static bool ReportCompilazione(
        JsonElement r, string nome, string ambito, string tipo,
        out DiagnosticaCompilazioneDispositivo report)
    {
        report = null;
        // Counts must be non-negative Int32 values. The level must be one of four names, and a
        // level "Error" with zero errors is rejected as inconsistent.
        if (!r.TryGetProperty(nome, out var oggetto)
            || oggetto.ValueKind != JsonValueKind.Object
            || !TestoUguale(oggetto, "ambitoApi", ambito)
            || !TestoUguale(oggetto, "tipoOggetto", tipo)
            || !TestoUguale(oggetto, "apiCompilazione",
                "Siemens.Engineering.Compiler.ICompilable.Compile")
            || !oggetto.TryGetProperty("stato", out var livello)
            || livello.ValueKind != JsonValueKind.String
            || livello.GetString() is not ("Success" or "Information" or "Warning" or "Error")
            || !oggetto.TryGetProperty("errori", out var errori)
            || errori.ValueKind != JsonValueKind.Number || !errori.TryGetInt32(out var nErrori) || nErrori < 0
            || !oggetto.TryGetProperty("avvisi", out var avvisi)
            || avvisi.ValueKind != JsonValueKind.Number || !avvisi.TryGetInt32(out var nAvvisi) || nAvvisi < 0
            || (livello.GetString() == "Error" && nErrori == 0))
            return false;
        report = new(livello.GetString(), nErrori, nAvvisi);
        return true;
    }

    /// <summary>
    /// True only for a present string property equal to atteso under ordinal comparison; missing,
    /// null or non-string values give false.
    /// </summary>
    private static bool TestoUguale(JsonElement r, string nome, string atteso)
        => r.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String
            && v.GetString() == atteso;
}
