/*
 * Checks the static logic-chain analysis of an SCL block. It rebuilds the chain that drives a
 * target coil and saves it as an artifact in the project. When the target is absent it fails with
 * an error naming the target that does exist. A FOR counter is not mistaken for the block's
 * assignment. The tool is built with a document store that holds nothing, so the analysis has only
 * the source file to work from.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools.Tests;

public class CatenaLogicaTests
{
    /// <summary>
    /// Add returns its input unchanged, every list query returns an empty list, and both Find
    /// methods return null.
    /// </summary>
    private sealed class NessunDocumento : IDocumentStore
    {
        public PlantDocument Add(PlantDocument doc, IReadOnlyList<DocumentChunk> chunks) => doc;
        public IReadOnlyList<PlantDocument> ForProject(string projectId) => [];
        public IReadOnlyList<PlantDocument> Revisioni(string projectId, string fileName, string? sourcePath = null) => [];
        public PlantDocument Find(string projectId, string documentId) => null!;
        public PlantDocument FindByHash(string projectId, string sha256, string? sourcePath = null) => null!;
        public IReadOnlyList<SearchHit> Search(string projectId, string query, int limit) => [];
        public (IReadOnlyList<SearchHit> Hits, IReadOnlyList<string> NotDocumented) SearchDetailed(string projectId, string query, int limit) => ([], []);
        public IReadOnlyList<DocumentChunk> Chunks(string projectId, string documentId, int fromIndex, int count) => [];
    }

    [Fact]
    public async Task Analisi_statica_ricostruisce_la_catena_della_bobina_e_salva_l_artefatto()
    {
        using var p = new ProgettoDiProva();
        p.Scrivi("lavoro", "FC_Nastro.scl", """
            FUNCTION "FC_Nastro" : Void
            BEGIN
                "Motore" := "Marcia" AND NOT "Termico";
            END_FUNCTION
            """);
        var strumento = new AnalizzaCatenaLogicaTool(new NessunDocumento(), new Orologio());
        // mappa_indirizzi gives each symbol an address, so the saved chain is expected to show
        // %I0.1 where Termico appears.
        var r = await p.Esegui(strumento, new { percorso_blocco = "FC_Nastro.scl", bersaglio = "Motore", mappa_indirizzi = new { Marcia = "%I0.0", Termico = "%I0.1", Motore = "%Q0.0" } });
        Assert.True(r.Ok, r.Error);
        var j = ProgettoDiProva.Json(r);
        // live is false because the analysis only reads the source file.
        Assert.False(j.GetProperty("live").GetBoolean());
        var artefatto = j.GetProperty("artefatto").GetString()!;
        // The artifact path comes back relative to the project root with forward slashes, so it is
        // converted to the local separator before reading.
        var salvato = File.ReadAllText(Path.Combine(p.Radice, artefatto.Replace('/', Path.DirectorySeparatorChar)));
        Assert.Contains("%I0.1", salvato);
        // Exactly one artifact is reported on the result itself.
        Assert.Single(r.Artifacts!);

        // FC_Nastro never assigns Valvola, and the error is expected to mention Motore, the target
        // the block does assign.
        var assente = await p.Esegui(strumento, new { percorso_blocco = "FC_Nastro.scl", bersaglio = "Valvola" });
        Assert.False(assente.Ok);
        Assert.Contains("Motore", assente.Error);

        // Il contatore del FOR non è un'assegnazione: la prima del corpo resta nella catena.
        p.Scrivi("lavoro", "FC_Ciclo.scl", """
            FUNCTION "FC_Ciclo" : Void
            BEGIN
                FOR #i := 1 TO 3 DO
                    "Motore" := "Marcia" AND NOT "Termico";
                END_FOR;
            END_FUNCTION
            """);
        var ciclo = await p.Esegui(strumento, new { percorso_blocco = "FC_Ciclo.scl", bersaglio = "Motore" });
        Assert.True(ciclo.Ok, ciclo.Error);
    }
}
