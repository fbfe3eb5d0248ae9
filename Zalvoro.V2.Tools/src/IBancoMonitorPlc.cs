using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools;

/// <summary>Lettura del monitor PLC del progetto: stato, importabili, catalogo e comandi di sola lettura.</summary>
public interface IBancoMonitorLetturaPlc
{
    Task<object> StatoAsync(Project project, bool rinfrescaSubito, CancellationToken ct);
    Task<object> ScopriImportabiliAsync(Project project, CancellationToken ct);
    Task<object> CercaCatalogoAsync(Project project, string? query, string? gruppoId, string? categoria,
                                    string? filtroIndirizzo, int offset, int limite,
                                    bool forzaRiscansione, CancellationToken ct);
    Task<object> EseguiComandoLetturaAsync(Project project, JsonElement comando, string? taskId, CancellationToken ct);
}

/// <summary>Scritture autorizzate e comando RUN/STOP della CPU attraverso il monitor PLC del progetto.</summary>
public interface IBancoMonitorControlloPlc
{
    string DescriviBersaglioAttivo(string projectId, string? bersaglioRichiesto);
    Task<EsitoScritturaMonitorPlc> ScriviAutorizzataAsync(
        Project project, string? bersaglioRichiesto, string indirizzo, string? tipo, object? valore,
        int impulsoMs, object? valoreRiposo, string origine, string? motivo, CancellationToken ct);
    Task<PlcCpuState> ComandaCpuAutorizzataAsync(
        Project project, string? bersaglioRichiesto, bool run, string origine, string? motivo, CancellationToken ct);
}
