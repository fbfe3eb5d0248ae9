using System.Collections.Generic;
using System.Text.Json;

namespace Zalvoro.V2.Tools;

/// <summary>Esito sintetico di una importazione: quanto e' stato portato dentro il progetto,
/// con linguaggio prima e dopo, parti, finestre e dettagli facoltativi in JSON.</summary>
public sealed record EsitoImportazione(
    string Nome,
    string Tipo,
    bool Sostituita,
    string LinguaggioPrima,
    string Linguaggio,
    string ArchivioProgetto,
    string CopiaPrecedente,
    int Parti,
    IReadOnlyList<string> Finestre,
    string Progetto,
    string Percorso,
    string? DettagliJson = null);
