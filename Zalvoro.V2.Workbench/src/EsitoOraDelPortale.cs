namespace Zalvoro.V2.Local;

/// <summary>L'ora del portale firmata, o il perché non c'è.</summary>
/// <remarks>
/// <para>Il <c>Licenza</c> è il file di licenza rinnovato, quando un abbonamento ha sul
/// conto una scadenza più lontana di quella del file; se no, resta vuoto.</para>
/// </remarks>
public sealed record EsitoOraDelPortale(
    bool Fatta,
    string Motivo,
    string Ora = "",
    string Licenza = "");
