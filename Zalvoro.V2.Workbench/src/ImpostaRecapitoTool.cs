/*
 * Records how one device of the current project is reached in one environment (Banco or Impianto)
 * and replies with what was stored. ExecuteAsync first finds the device and parses the
 * environment. It refuses the call if any argument name looks like a user name or secret, then
 * gathers the protocol-specific fields into a parameter map. It builds a Recapito whose host and
 * port defaults depend on the device's stored protocol, and ImpostaRecapito saves it, with an
 * ArgumentException from the store becoming a failure. S7 without extra parameters gets a short
 * reply; otherwise the reply also describes the target from Bersagli.Costruisci and the driver
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// Dice dove si raggiunge un dispositivo in un ambiente. Banco e impianto sono separati apposta:
/// l'indirizzo del banco dentro un pacchetto di produzione è il difetto che si scopre tardi.
/// </summary>
public sealed class ImpostaRecapitoTool : IToolHandler
{
	/// <summary>
	/// Appended as nota to every success reply; the OpcUa reply adds one more sentence after it.
	/// </summary>
	private const string UnSoloRecapito = "Un solo recapito per ambiente: se ce n'era già uno, è stato sostituito.";

	/// <summary>
	/// Supplies the project's devices and saves the new Recapito.
	/// </summary>
	private readonly ProgettoScadaStore modello;

	public ToolDefinition Definition { get; }

	public ImpostaRecapitoTool(ProgettoScadaStore modello)
	{
		this.modello = modello;
		Definition = new ToolDefinition("scada_imposta_recapito",
			"Dice dove si raggiunge un dispositivo in un ambiente. Banco e impianto sono separati apposta: l'indirizzo del banco dentro " +
			"un pacchetto di produzione è il difetto che si scopre tardi. I campi dipendono dal protocollo del dispositivo: rack e slot per " +
			"S7, unit_id per ModbusTcp, url, sicurezza, politica, autenticazione e credenziale per OpcUa, percorso per EtherNetIp.",
			EffectClass.LocalWrite,
			new[]
			{
				new ToolParameter("dispositivo", "string", "Identificativo del dispositivo.", true),
				new ToolParameter("ambiente", "string", "Banco | Impianto.", true),
				new ToolParameter("host", "string",
					"Indirizzo o nome host (per EtherNetIp il gateway). Per OpcUa si ricava dall'URL.", false),
				new ToolParameter("porta", "integer",
					"Porta. Default: 102 per S7, 502 per ModbusTcp, 44818 per EtherNetIp; per OpcUa quella dell'URL (4840 se manca).", false),
				new ToolParameter("rack", "integer", "Solo S7. Rack. Default 0.", false),
				new ToolParameter("slot", "integer", "Solo S7. Slot. Default 1.", false),
				new ToolParameter("poll_ms", "integer", "Periodo di acquisizione in millisecondi. Default 500.", false),
				new ToolParameter("scaduto_dopo_ms", "integer",
					"Oltre questo tempo un campione non prova più lo stato attuale. Default 5000.", false),

				new ToolParameter("unit_id", "integer",
					"Solo ModbusTcp, obbligatorio: unit id 0..255, dal manuale del PLC o del gateway.", false),

				new ToolParameter("url", "string",
					"Solo OpcUa, obbligatorio: endpoint, per esempio opc.tcp://<indirizzo>:4840.", false),
				new ToolParameter("sicurezza", "string", "Solo OpcUa, obbligatorio: None | Sign | SignAndEncrypt.", false),
				new ToolParameter("politica", "string",
					"Solo OpcUa con Sign o SignAndEncrypt: Basic256Sha256 | Aes128_Sha256_RsaOaep | Aes256_Sha256_RsaPss.", false),
				new ToolParameter("autenticazione", "string", "Solo OpcUa: Anonima | Utente. Default Anonima.", false),
				new ToolParameter("credenziale", "string",
					"Solo OpcUa con autenticazione Utente: il NOME sotto cui la postazione Quaravia conserva utente e password. Password e " +
					"utente non si scrivono qui, mai: non entrano né nel progetto né nel pacchetto.", false),

				new ToolParameter("percorso", "string",
					"Solo EtherNetIp: percorso CIP dal gateway alla CPU, per esempio 1,0. Obbligatorio per ControlLogix e CompactLogix.", false),
			});
	}

	/// <summary>
	/// Always empty, whatever the project or arguments.
	/// </summary>
	public string TargetFingerprint(Project project, JsonElement arguments) => "";

	public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
	{
		string deviceId = Args.Str(a, "dispositivo")!;
		// Matching is exact on DeviceId and only among the context project's devices, so an id
		// from another project fails here.
		Dispositivo? device = modello.Dispositivi(ctx.Project.ProjectId).FirstOrDefault(d => d.DeviceId == deviceId);
		if (device is null)
			return Task.FromResult(ToolResult.Failure($"Il dispositivo '{deviceId}' non esiste in questo progetto."));

		// Case is ignored, so "banco" and "IMPIANTO" both parse.
		if (!Enum.TryParse(Args.Str(a, "ambiente"), true, out Ambiente ambiente))
			return Task.FromResult(ToolResult.Failure("L'ambiente è 'Banco' oppure 'Impianto'."));

		// Utente e password non entrano mai nel recapito: solo il nome della credenziale.
		if (a.ValueKind == JsonValueKind.Object)
		{
			// Every top-level argument name is checked before anything is built or saved, so one
			// secret-looking field rejects the whole call. The three extra names are compared with
			// exact case.
			foreach (JsonProperty campo in a.EnumerateObject())
			{
				bool segreto = ParametriProtocollo.SembraUnSegreto(campo.Name)
					|| campo.Name is "utente" or "user" or "username";
				if (segreto)
					return Task.FromResult(ToolResult.Failure(
						$"«{campo.Name}» non si passa qui: utente e password di un PLC non entrano né nel progetto né nel pacchetto. " +
						"Nel recapito va solo il nome della credenziale («credenziale»); utente e password si conservano sulla postazione " +
						"Quaravia, sotto quel nome."));
			}
		}

		// Maps argument names to stored keys, and only unit_id is renamed (to unitId). When no
		// field was given, the Recapito receives null instead of an empty map.
		Dictionary<string, string> parametri = new(StringComparer.Ordinal);
		foreach ((string argomento, string chiave) in new[]
		{
			("unit_id", "unitId"), ("url", "url"), ("sicurezza", "sicurezza"), ("politica", "politica"),
			("autenticazione", "autenticazione"), ("credenziale", "credenziale"), ("percorso", "percorso"),
		})
		{
			// Values are trimmed and blank ones dropped, so a url of only spaces counts as
			// omitted.
			string valore = Args.Str(a, argomento, "").Trim();
			if (valore.Length > 0)
				parametri[chiave] = valore;
		}

		// The protocol comes from the stored device, not from the arguments, and the comparisons
		// below use exact case.
		string protocollo = device.Protocollo;
		Recapito recapito;
		if (protocollo == "S7")
		{
			// S7 defaults are port 102, rack 0, slot 1, poll 500 ms and stale after 5000 ms. The
			// host is passed exactly as Args.Str returns it.
			recapito = new Recapito(Guid.NewGuid().ToString("n"), deviceId, ambiente,
				Args.Str(a, "host"),
				Args.Int(a, "porta", 102),
				Args.Int(a, "rack", 0),
				Args.Int(a, "slot", 1),
				Args.Int(a, "poll_ms", 500),
				Args.Int(a, "scaduto_dopo_ms", 5000),
				parametri.Count > 0 ? parametri : null);
		}
		else
		{
			// Outside S7 the host is trimmed and defaults to empty, which lets the OpcUa branch
			// tell whether one was given.
			string host = Args.Str(a, "host", "").Trim();
			int portaPredefinita;
			switch (protocollo)
			{
				case "OpcUa":
					portaPredefinita = 4840;
					if (parametri.TryGetValue("url", out string? url)
						&& Uri.TryCreate(url, UriKind.Absolute, out Uri? endpoint)
						&& endpoint.Host.Length > 0)
					{
						if (host.Length == 0)
							host = endpoint.Host;
						if (endpoint.Port > 0)
							portaPredefinita = endpoint.Port;
					}
					break;
				case "ModbusTcp":
					portaPredefinita = 502;
					break;
				case "EtherNetIp":
					portaPredefinita = 44818;
					break;
				default:
					// Any other protocol gets port 0 unless porta is given.
					portaPredefinita = 0;
					break;
			}

			// Unlike S7, slot defaults to 0 here; the rack, poll and stale defaults are the same.
			recapito = new Recapito(Guid.NewGuid().ToString("n"), deviceId, ambiente,
				host,
				Args.Int(a, "porta", portaPredefinita),
				Args.Int(a, "rack", 0),
				Args.Int(a, "slot", 0),
				Args.Int(a, "poll_ms", 500),
				Args.Int(a, "scaduto_dopo_ms", 5000),
				parametri.Count > 0 ? parametri : null);
		}

		// Only ArgumentException becomes a failure, and its message reaches the caller unchanged;
		// other exceptions propagate.
		try { modello.ImpostaRecapito(recapito); }
		catch (ArgumentException rifiuto) { return Task.FromResult(ToolResult.Failure(rifiuto.Message)); }

		// An S7 recapito with no extra parameters skips the target and driver description.
		if (protocollo == "S7" && recapito.Parametri is null)
			return Task.FromResult(ToolResult.Success(new
			{
				dispositivo = deviceId,
				ambiente = ambiente.ToString(),
				host = recapito.Host,
				porta = recapito.Porta,
				rack = recapito.Rack,
				slot = recapito.Slot,
				poll_ms = recapito.PollMs,
				nota = UnSoloRecapito,
			}));

		// Built from the values stored in the Recapito plus the device options. A null Bersaglio
		// shows as a null bersaglio in the reply.
		EsitoBersaglio esito = Bersagli.Costruisci(protocollo, recapito.Host, recapito.Porta, recapito.Rack, recapito.Slot,
			device.Opzioni, recapito.Parametri);
		// The recapito is already saved at this point; only the wording of the driver field
		// depends on whether the driver is implemented.
		DriverDescriptor driver = DriverRegistry.Find(protocollo);

		return Task.FromResult(ToolResult.Success(new
		{
			dispositivo = deviceId,
			ambiente = ambiente.ToString(),
			protocollo,
			bersaglio = esito.Bersaglio?.Describe(),
			host = recapito.Host,
			porta = recapito.Porta,
			poll_ms = recapito.PollMs,
			parametri = recapito.Parametri,
			driver = DriverRegistry.Implementato(driver)
				? $"{driver.Qualification}: {DriverRegistry.StatoInParole(driver)}."
				: "Specificato: il recapito è valido, ma il driver non è ancora implementato e nessuno si collega.",
			nota = UnSoloRecapito + (protocollo == "OpcUa"
				? " Utente e password OPC UA, se servono, si conservano sulla postazione Quaravia con il nome della credenziale: non stanno " +
				  "nel progetto né nel pacchetto. Un certificato del server non fidato resta una domanda all'utente."
				: ""),
		}));
	}
}
