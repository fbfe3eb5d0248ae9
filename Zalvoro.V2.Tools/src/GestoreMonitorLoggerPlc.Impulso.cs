/*
 * Sends a single write or a timed pulse to a PLC address for a project session, and carries out a
 * write on a PLCSIM Advanced instance through a JSON bridge. InviaImpulsoAsync checks the address,
 * type and value first. It then checks write permission and resolves the target under the session
 * lock. Finally it calls EseguiSingolaScritturaAsync once for a plain write, or twice for a pulse:
 * active value, wait, rest value. ScriviSuPlcsimAsync turns one write into a "live"/"scrivi"
 * bridge request and builds a PlcWriteOutcome from the first write result and the first read-back
 * sample in the reply.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools;

public sealed partial class GestoreMonitorLoggerPlc : IBancoMonitorControlloPlc, IBancoMonitorLetturaPlc, IDisposable
{
    private sealed partial class SessioneProgetto : IDisposable
    {
        public async Task<EsitoScritturaMonitorPlc> InviaImpulsoAsync(Project project, string? indirizzo, string? tipoStr, object? valoreRaw, string origine, string? motivo, CancellationToken ct,
            bool autorizzataEsplicitamente = false, string? bersaglioRichiesto = null, int impulsoMs = 500, object? valoreRiposoRaw = null)
        {
            // A null or blank address becomes "" and is rejected on the next line, before any lock
            // or PLC traffic.
            var indirizzoNorm = indirizzo?.Trim() ?? "";
            if (indirizzoNorm.Length == 0) throw new ArgumentException("Indirizzo obbligatorio.");
            var tipoNorm = NormalizzaNomeTipo(tipoStr);
            // An unknown type name throws, and the message quotes the caller's original text
            // rather than the normalized name.
            var tipo = IndirizziPlc.Tipo(tipoNorm) ?? throw new ArgumentException($"Tipo PLC sconosciuto: «{tipoStr}».");
            if (!PlcValueParser.TryConvert(valoreRaw, tipo, out var convertito, out var errC)) throw new ArgumentException(errC);

            string bersaglioOverride;
            // Permission and target are read together under _lock, once. Both pulse writes
            // therefore go to the same resolved target even if the selection changes during the
            // delay.
            lock (_lock)
            {
                // Explicit authorization bypasses the read-only switch; without it a read-only
                // bench refuses every write here.
                if (!autorizzataEsplicitamente && !_scritturaAbilitata)
                    throw new InvalidOperationException("Scrittura rifiutata: il banco è in Sola Lettura.");
                bersaglioOverride = NormalizzaCodiceBersaglio(bersaglioRichiesto, _bersaglioSelezionato);
            }

            // Zero or negative means a plain write; the parameter default of 500 makes a pulse
            // when the caller omits it.
            if (impulsoMs <= 0)
                return await ScriviSuBersaglioAsync(project, bersaglioOverride, indirizzoNorm, tipo, convertito, origine, motivo, ct);
            
            // Out-of-range pulse lengths are clamped, not rejected: 50 becomes 100, 20000 becomes
            // 10000, 500 stays 500.
            var ms = Math.Clamp(impulsoMs, 100, 10000);
            
            // Default rest value: for Bool the negation of the active value (true gives false),
            // otherwise 0. A supplied valoreRiposoRaw replaces it after conversion to the same
            // type.
            object? valoreRiposo = tipo == PlcDataType.Bool ? !((bool)convertito) : 0;
            if (valoreRiposoRaw != null)
            {
                if (!PlcValueParser.TryConvert(valoreRiposoRaw, tipo, out valoreRiposo, out var errR))
                    throw new ArgumentException(errR);
            }

            var eUp = await ScriviSuBersaglioAsync(project, bersaglioOverride, indirizzoNorm, tipo, convertito, origine, $"{motivo} (inizio impulso {ms} ms)", ct);
            // A refused first write returns at once, so no delay and no rest write follow.
            if (!eUp.Accettata) return eUp;
            EsitoScritturaMonitorPlc eDown;
            // The rest write runs even when ct is cancelled during the wait, so the address does
            // not stay at the active value; the cancellation then goes on to the caller.
            try { await Task.Delay(ms, ct); }
            finally { eDown = await ScriviSuBersaglioAsync(project, bersaglioOverride, indirizzoNorm, tipo, valoreRiposo, origine, $"{motivo} (fine impulso → riposo)", CancellationToken.None); }
            // The rest write's outcome is returned, with its note prefixed by the pulse length and
            // the active and rest values, e.g. "Impulso 500 ms completato (true → false)."
            return eDown with { Nota = $"Impulso {ms} ms completato ({FormattaValore(convertito)} → {FormattaValore(valoreRiposo)}). {eDown.Nota}" };
        }

        private async Task<PlcWriteOutcome> ScriviSuPlcsimAsync(string istanza, string indirizzo, PlcDataType tipo, object convertito, CancellationToken ct)
        {
            // The request time is taken before the bridge call, so it precedes the read-back
            // timestamp.
            var richiestaIl = _padre.clock.Now;
            var valoreTesto = FormattaValore(convertito);
            var risposta = await _padre._pontePlcsim.EseguiAsync(new
            {
                Comando = "live",
                IstanzaLive = istanza,
                OperazioneLive = "scrivi",
                ScritturaAbilitata = true,
                VociLive = new[] { new { Indirizzo = indirizzo, Tipo = tipo.ToString(), Valore = valoreTesto } }
            }, 15000, null, ct);

            var accettata = false;
            string? errore = null;
            // Acceptance needs a non-empty "scritture" array whose first entry has "accettata"
            // equal to JSON true; a missing array leaves accepted false and no error text.
            if (risposta.TryGetProperty("scritture", out var scritture) && scritture.ValueKind == JsonValueKind.Array && scritture.GetArrayLength() > 0)
            {
                var prima = scritture[0];
                accettata = prima.TryGetProperty("accettata", out var acc) && acc.ValueKind == JsonValueKind.True;
                errore = Args.StrOrNull(prima, "errore");
            }

            PlcSample? riletto = null;
            // Without a "campioni" array the outcome carries no read-back (null).
            if (risposta.TryGetProperty("campioni", out var campioni) && campioni.ValueKind == JsonValueKind.Array && campioni.GetArrayLength() > 0)
            {
                var campione = campioni[0];
                // A missing quality counts as "Bad". Only a case-insensitive "Good" with a
                // "valore" property yields a good sample; anything else yields a bad sample with
                // the bridge's error or a default message.
                if (Args.Str(campione, "qualita", "Bad").Equals("Good", StringComparison.OrdinalIgnoreCase) && campione.TryGetProperty("valore", out var valore))
                {
                    PlcValueParser.TryConvert(valore, tipo, out var letto, out _);
                    // If conversion leaves no value, the raw JSON text of the value is stored
                    // instead.
                    riletto = PlcSample.Good(indirizzo, tipo, letto ?? valore.ToString(), _padre.clock.Now);
                }
                else
                {
                    riletto = PlcSample.Bad(indirizzo, tipo, _padre.clock.Now, Args.Str(campione, "errore", "Rilettura PLCSIM fallita."));
                }
            }

            return new PlcWriteOutcome(indirizzo, tipo, convertito, accettata, richiestaIl, riletto, errore);
        }
    }
}
