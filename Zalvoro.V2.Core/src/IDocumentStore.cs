namespace Zalvoro.V2.Core;

public interface IDocumentStore
{
    PlantDocument Add(PlantDocument doc, IReadOnlyList<DocumentChunk> chunks);
    IReadOnlyList<PlantDocument> ForProject(string projectId);
    // Ogni revisione caricata, dalla più recente: lo storico dietro "Vedi storico"
    // e il fondamento del confronto fra due revisioni.
    IReadOnlyList<PlantDocument> Revisioni(string projectId, string fileName, string? sourcePath = null);
    PlantDocument Find(string projectId, string documentId);
    /// <summary>Il documento già presente: stesso contenuto (sha256) e, se <paramref name="sourcePath"/> è dato, stesso percorso d'origine.</summary>
    PlantDocument FindByHash(string projectId, string sha256, string? sourcePath = null);
    IReadOnlyList<SearchHit> Search(string projectId, string query, int limit);
    /// <summary>La ricerca e i termini di cui non ha trovato testimonianza nei frammenti indicizzati.</summary>
    (IReadOnlyList<SearchHit> Hits, IReadOnlyList<string> NotDocumented) SearchDetailed(string projectId, string query, int limit);
    IReadOnlyList<DocumentChunk> Chunks(string projectId, string documentId, int fromIndex, int count);
}
