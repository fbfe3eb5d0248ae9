/*
 * Reads project memory for the engine: entries come from the SQLite store scoped by the user id
 * set at construction, and open questions come from the store.
 */
using Zalvoro.V2.Core;
using Zalvoro.V2.Tools;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>La memoria del progetto letta dal suo database.</summary>
public sealed class MemoriaDelBanco : IMemoriaDiProgetto
{
    private SqliteMemoryStore _memoria;
    private ZalvoroStore _store;
    private string _userId;

    /// <summary>
    /// userId defaults to empty and is passed to every ContextFor call.
    /// </summary>
    public MemoriaDelBanco(SqliteMemoryStore memoria, ZalvoroStore store, string userId = "")
    {
        (_memoria, _store, _userId) = (memoria, store, userId);
    }

    public IReadOnlyList<MemoryEntry> Voci(string tenantId, string projectId)
        => _memoria.ContextFor(tenantId, _userId, projectId);

    public IReadOnlyList<OpenQuestionPayload> DomandeAperte(string projectId)
        => _store.OpenQuestions(projectId);
}
