/*
 * Holds one read result. The factories fix the quality: only Good carries a value, while Uncertain
 * and Bad carry a null value with the reason in Error. ToProvenance turns the sample into a
 * PlcField provenance whose source is 'campo:' plus the address, reusing the capture time and
 * quality and putting Error into the note.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Il frutto grezzo di una <b>lettura</b> su un indirizzo PLC.
///
/// Un campionamento che <i>fallisce</i> non è un'eccezione che ferma un ciclo: è un
/// <see cref="PlcSample"/> con <see cref="SampleQuality.Bad"/> e l'errore in chiaro.
/// </summary>
public sealed record PlcSample(
    string Address,
    PlcDataType DataType,
    object? Value,
    SampleQuality Quality,
    DateTimeOffset CapturedAt,
    string? Error = null)
{
    /// <summary>
    /// Error stays null here, so the provenance note of a good sample is null.
    /// </summary>
    public static PlcSample Good(string address, PlcDataType type, object value, DateTimeOffset at)
        => new(address, type, value, SampleQuality.Good, at);

    public static PlcSample Uncertain(string address, PlcDataType type, DateTimeOffset at, string why)
        => new(address, type, null, SampleQuality.Uncertain, at, why);

    public static PlcSample Bad(string address, PlcDataType type, DateTimeOffset at, string why)
        => new(address, type, null, SampleQuality.Bad, at, why);

    /// <summary>
    /// La provenienza allegata al campione: un campo di un PLC con l'indirizzo in sorgente.
    /// </summary>
    public Provenance ToProvenance(TimeSpan maxAge)
        => new(SourceKind.LiveSample, "campo:" + Address, CapturedAt, MaxAge: maxAge,
               Quality: Quality, Note: Error);
}
