using System.Security.Cryptography;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Sorgenti;

namespace Zalvoro.V2.Tools;

// Legge in sola lettura sorgenti già salvati. `bersaglio` è un simbolo esatto, senza virgolette,
// confrontato senza distinguere maiuscole. I percorsi dei risultati sono relativi a `area`.
public sealed class AnalizzaRelazioniPlcTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        Name: "analizza_relazioni_plc",
        Description: "Analizza in sola lettura sorgenti SCL ed export XML TIA già salvati nella commessa. Mostra chi richiama o riferisce un simbolo, con file, riga e hash; distingue chiamate, istanze e riferimenti. Usa una sottocartella omogenea (stessa CPU/revisione). Non è un grafo completo o una prova di esecuzione. La vista file dichiara la copertura e gli errori di ogni sorgente.",
        Effect: EffectClass.AreaRead,
        Parameters:
        [
            new("area", "string", "originali | lavoro | artefatti | prove.", true),
            new("sottocartella", "string", "Sottocartella relativa; vuota per tutta l'area. Preferisci una sola fotografia/CPU/revisione.", false),
            new("bersaglio", "string", "Simbolo esatto senza virgolette; vuoto per tutti. I nomi non distinguono maiuscole.", false),
            new("direzione", "string", "entranti (default, chi usa bersaglio) | uscenti | entrambe.", false),
            new("vista", "string", "relazioni (default) | file (copertura per sorgente, indipendente da bersaglio).", false),
            new("offset", "integer", "Primo risultato da zero.", false),
            new("limite", "integer", "Risultati per pagina 1..200, default 50.", false)
        ]);

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    private sealed record Fonte(string Percorso, string Sha256, string Formato, string Linguaggio,
        string Stato, IReadOnlyList<string> Blocchi, int RelazioniOsservate, string Copertura);
    private sealed record Riscontro(string Percorso, string Sha256, RelazioneSoftwarePlc Relazione);
}

public sealed record RelazioneSoftwarePlc(string Da, string A, string Genere,
    string TipoBersaglio, string? Istanza, int Riga, int? RigaDichiarazione = null,
    string? Posizione = null);

public sealed record LetturaRelazioniPlc(string Formato, string Linguaggio, string Stato,
    IReadOnlyList<string> Blocchi, IReadOnlyList<RelazioneSoftwarePlc> Relazioni,
    string? Copertura = null);
