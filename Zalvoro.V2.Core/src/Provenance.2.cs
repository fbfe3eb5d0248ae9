namespace Zalvoro.V2.Core;

/// <summary>
/// Un'osservazione (campione di stato) o un risultato con la sua origine.
/// Una misura senza origine non è accettata come verifica.
///
/// Una misura di runtime conta come verifica dello stato attuale solo se il
/// <see cref="Quality"/> è <see cref="SampleQuality.Good"/> E il
/// <see cref="CapturedAt"/> è entro <see cref="MaxAge"/>. Un valore di qualità
/// diversa o troppo vecchio non dice nulla sullo stato attuale.
/// </summary>
public sealed record Provenance(
    SourceKind Kind,
    string Reference,
    DateTimeOffset CapturedAt,
    string? Revision = null,
    string? Sha256 = null,
    SampleQuality Quality = SampleQuality.Good,
    TimeSpan? MaxAge = null,
    string? Note = null)
{
    /// <summary>
    /// Questa origine prova lo stato attuale a <paramref name="now"/>?
    /// Per un campione: qualità Good e non più vecchio di <see cref="MaxAge"/>.
    /// Un'inferenza o una dichiarazione dell'utente non provano mai lo stato
    /// attuale da sole: sono evidenza, non misura.
    /// </summary>
    public bool ProvesCurrentState(DateTimeOffset now) =>
        Kind == SourceKind.LiveSample
        && Quality == SampleQuality.Good
        && MaxAge is not null
        && now - CapturedAt <= MaxAge.Value;

    public string Describe(DateTimeOffset now) => Kind switch
    {
        SourceKind.LiveSample when Quality == SampleQuality.Offline =>
            $"campione assente da {Reference}: nessun valore osservato",
        SourceKind.LiveSample when !ProvesCurrentState(now) =>
            $"campione {Quality} da {Reference} acquisito {CapturedAt:O} (età {now - CapturedAt:g}): non prova lo stato attuale",
        SourceKind.LiveSample => $"campione GOOD da {Reference} acquisito {CapturedAt:O}",
        SourceKind.ModelInference => $"inferenza del modello su {Reference}: non è una misura",
        SourceKind.UserStatement => $"dichiarazione dell'utente ({Reference}) del {CapturedAt:O}: non è una misura",
        _ => $"{Kind} {Reference}" + (Revision is null ? "" : $" rev. {Revision}")
            + (Sha256 is null ? "" : $" sha256 {Sha256[..Math.Min(12, Sha256.Length)]}"),
    };
}
