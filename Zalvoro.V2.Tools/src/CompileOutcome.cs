
namespace Zalvoro.V2.Tools;

/// <summary>
/// Esito di una compilazione TIA, in forma comprensibile ai tool del V2.
/// </summary>
public sealed record CompileOutcome(
    int Errors,
    int Warnings,
    IReadOnlyList<string> Messages,
    // La porzione strutturata di Messages.
    IReadOnlyList<MessaggioCompilazione>? Dettagli = null,
    // L'elenco dei messaggi può arrivare troncato: quanti erano in tutto e se è stato troncato.
    int QuantiInTutto = 0,
    bool Troncato = false);
