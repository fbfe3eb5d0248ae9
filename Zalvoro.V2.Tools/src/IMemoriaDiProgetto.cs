/*
 * Reads memory entries by tenant and project, and open questions by project alone.
 */
using System.Collections.Generic;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public interface IMemoriaDiProgetto
{
    IReadOnlyList<MemoryEntry> Voci(string tenantId, string projectId);
    IReadOnlyList<OpenQuestionPayload> DomandeAperte(string projectId);
}
