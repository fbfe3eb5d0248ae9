/*
 * Records where a value came from, when it was captured and how good it is, so that an observed
 * value is kept apart from an inferred one. ProvesCurrentState accepts only a live sample of Good
 * quality with a MaxAge, captured within that window. Describe builds the text for the operator
 * and calls ProvesCurrentState to label a live sample as stale.
 */
namespace Zalvoro.V2.Core;

// En la V1 un dato del modelo podía parecer una medición habiéndose modelado sin observar nada.
// La procedencia distingue lo observado de lo inferido y pone la fecha que lo mide.
// No sustituye a la autorización: un campo observado y bien fechado describe un estado, no da permiso para cambiarlo.

/// <summary>
/// Quality defaults to Good, but MaxAge defaults to null, so a new live sample proves nothing until
/// MaxAge is given.
/// </summary>
public sealed record Provenance(
    SourceKind Kind,
    /// <summary>Dirección o bloque/propiedad de origen (p. ej. &quot;ns=3;s=\&quot;DB_Dosing\&quot;.\&quot;Setpoint\&quot;&quot;).</summary>
    string Reference,
    DateTimeOffset CapturedAt,
    string? Revision = null,
    string? Sha256 = null,
    SampleQuality Quality = SampleQuality.Good,
    /// <summary>Antigüedad máxima aceptable del dato; sin ella no puede sustentar una decisión sobre el estado actual.</summary>
    TimeSpan? MaxAge = null,
    string? Note = null)
{
    /// <summary>
    /// ¿Sostiene esta fuente una decisión sobre el estado actual? Sólo una muestra GOOD dentro de ventana.
    /// Una inferencia del modelo NUNCA cumple esto, y sin MaxAge tampoco.
    /// </summary>
    public bool ProvesCurrentState(DateTimeOffset now)
    {
        if (Kind != SourceKind.LiveSample) return false;
        if (Quality != SampleQuality.Good) return false;
        if (MaxAge is null) return false;
        // Example: captured at 10:00:00 with MaxAge 5 s, the sample is accepted at 10:00:05
        // because the comparison is inclusive, and rejected at 10:00:06.
        return (now - CapturedAt) <= MaxAge.Value;
    }

    /// <summary>
    /// Redacción para el operador: qué es el dato y de dónde sale. Es lo que separa una medición observada de una
    /// inferencia del modelo.
    /// </summary>
    public string Describe(DateTimeOffset now)
    {
        // The order of the arms matters. Error is tested first. Any other sample that fails
        // ProvesCurrentState, such as a stale one or one not of Good quality, is labelled with its
        // age. The hash is cut to at most 12 characters, and a shorter hash is shown whole.
        return Kind switch
        {
            SourceKind.LiveSample when Quality == SampleQuality.Absent
                => $"campione assente da {Reference}: nessun valore osservato",
            SourceKind.LiveSample when !ProvesCurrentState(now)
                => $"campione {Quality} da {Reference} acquisito {CapturedAt:O} (età {now - CapturedAt:g}): non prova lo stato attuale",
            SourceKind.LiveSample
                => $"campione GOOD da {Reference} acquisito {CapturedAt:O}",
            SourceKind.ModelInference
                => $"inferenza del modello su {Reference}: non è una misura",
            SourceKind.UserStatement
                => $"dichiarazione dell'utente ({Reference}) del {CapturedAt:O}: non è una misura",
            _
                => $"{Kind} {Reference}"
                   + (Revision is null ? "" : " rev. " + Revision)
                   + (Sha256 is null ? "" : " sha256 " + Sha256[..Math.Min(12, Sha256.Length)])
        };
    }
}
