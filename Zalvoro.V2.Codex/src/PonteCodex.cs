using System.Text.Json.Nodes;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Codex;

/// <summary>Un'avaria nel parlare a Codex: il processo non è partito, o la connessione è caduta.</summary>
public sealed class PonteCodexException : Exception
{
    public PonteCodexException(string messaggio, Exception? dentro = null) : base(messaggio, dentro)
    {
    }
}

/// <summary>Codex ha risposto con un errore al posto del valore.</summary>
/// <remarks>
///     Tenerlo distinto dall'avaria conta: un errore del genere è di Codex, e va capito, non aggirato.
/// </remarks>
public sealed class RispostaErroreException : Exception
{
    public RispostaErroreException(ErroreProtocollo errore) : base(errore.ToString()) => Errore = errore;

    public ErroreProtocollo Errore { get; }
}

/// <summary>Una richiesta di Codex e il modo di rispondervi.</summary>
public sealed record RichiestaDalServitore(
    IdRichiesta Id,
    string Metodo,
    JsonNode Params,
    Func<JsonNode, Task> Rispondi,
    Func<long, string, Task> RispondiConErrore);
