namespace Zalvoro.V2.Cli;

/// <summary>Le opzioni del server MCP.</summary>
public sealed record OpzioniServerMcp(
    string Progetto,
    TimeSpan AttesaAssenso,
    TimeSpan? Controllo = null,
    TextWriter? Diagnostica = null,
    TimeSpan? Avanzamento = null,
    TimeSpan? Riaggancio = null);
