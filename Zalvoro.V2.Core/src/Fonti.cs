namespace Zalvoro.V2.Core;

/// <summary>
/// Di cosa può rispondersi da sé, e di cosa no. Decide quale tipo di fonte
/// si può davvero confrontare con un archivio.
/// </summary>
public static class Fonti
{
    /// <summary>
    /// Se da <paramref name="tipo"/> si può risalire a qualcosa che lo
    /// confermi o lo smentisca da solo.
    /// </summary>
    public static bool Risolvibile(SourceKind tipo)
    {
        SourceKind k = tipo;
        return k switch { SourceKind.Document or SourceKind.SourceCode or SourceKind.ToolResult or SourceKind.LiveSample => true, _ => false, };
    }

    /// <summary>
    /// Il motivo, in linguaggio d&apos;uso, del perché un certo tipo non è
    /// risolvibile.
    /// </summary>
    public static string PercheNonSiRisolve(SourceKind tipo)
    {
        SourceKind k = tipo;
        return k switch
        {
            SourceKind.UserStatement =>
            "dichiarazione di una persona: non c'è un archivio contro cui verificarla. Resta registrata come tale, " +
            "e chi la legge sa che non è un documento.",
            SourceKind.ModelInference => "inferenza del modello: non è una fonte.",
            _ => "tipo di fonte senza archivio di riscontro.",
        };
    }
}
/// <summary>
/// Esito del confronto di una fonte con l'archivio a cui rinvia.
/// </summary>
/// <param name="Risolta">True solo se ha confermato che è come dice l'affidamento. False però non significa «falsa»: può voler dire anche che non si è riusciti a controllarla.</param>
/// <param name="Motivo">Perché questo esito, in parole neutre.</param>
/// <param name="Dove">Il percorso risolto, se risolto.</param>
/// <param name="Impronta">L'impronta della fonte, se c'è.</param>
public sealed record EsitoFonte(bool Risolta, string Motivo, string Dove = "", string Impronta = null);

/// <summary>Il risultato di leggere un dato di identificazione dal sistema dei file: l&apos;esito, il testo così come è stato letto e, se la lettura non è riuscita, il perché.</summary>
public readonly record struct FileDiSistema(EsitoFileDiSistema Esito, string Testo = "", string Dettaglio = "")
{
    /// <summary>Dato letto.</summary>
    public static FileDiSistema Letto(string testo) => new FileDiSistema(EsitoFileDiSistema.Letto, testo);

    /// <summary>Il dato non c&apos;è.</summary>
    public static readonly FileDiSistema Assente = new FileDiSistema(EsitoFileDiSistema.Assente);
}
