namespace Zalvoro.V2.Local;

using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Tools;

/// <summary>
/// L'adattatore della memoria del Banco: legge le voci della memoria e le domande aperte
/// del progetto dagli archivi che ci sono già.
/// </summary>
public sealed class MemoriaDelBanco(SqliteMemoryStore memoria, ZalvoroStore store) : IMemoriaDiProgetto
{
  public IReadOnlyList<MemoryEntry> Voci(string tenantId, string projectId) =>
    memoria.ContextFor(tenantId, "", projectId);

  public IReadOnlyList<OpenQuestionPayload> DomandeAperte(string projectId) => store.OpenQuestions(projectId);
}
