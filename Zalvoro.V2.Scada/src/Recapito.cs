namespace Zalvoro.V2.Scada;

/// <summary>
/// Come raggiungere il dispositivo: indirizzo di rete, ciclo di lettura, ruolo operativo.
/// Parte della configurazione runtime: vive <b>fuori</b> dal pacchetto del progetto e nel
/// commissioning cambia ad ogni macchina fisica che si sceglie di collegare al PLC logico.
/// </summary>
/// <remarks>
/// Una <c>DeviceId</c> può avere <b>più righe</b>, una per <see cref="Ambiente"/>: anello
/// laboratorio/demo, certificazione, produzione del cliente.
/// </remarks>
public sealed record Recapito(
    string EndpointId,
    string DeviceId,
    Ambiente Ambiente,
    string Host,
    int Porta,
    int Rack,
    int Slot,
    int PollMs,
    int ScadutoDopoMs,
    IReadOnlyDictionary<string, string>? Parametri = null);
