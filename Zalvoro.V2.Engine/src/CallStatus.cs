namespace Zalvoro.V2.Engine;

/// <summary>
/// Lo stato di una chiamata di strumento in tool_calls.status: i nomi sono quelli che il registro
/// scrive (ZalvoroStore.MarkCall*).
/// </summary>
public enum CallStatus { Requested, Started, Completed, Failed, Indeterminate, Superseded }
