namespace Zalvoro.V2.Core;

/// <summary>
/// Reasoning intensity for one operation, carried on <see cref="ModelRequest.Intensity"/>.
/// </summary>
public enum ModelIntensity
{
    /// <summary>The provider's default effort.</summary>
    Automatica = 0,

    /// <summary>Least reasoning.</summary>
    Rapida = 1,

    /// <summary>Default balance.</summary>
    Normale = 2,

    /// <summary>More reasoning per call.</summary>
    Approfondita = 3,

    /// <summary>Deepest reasoning.</summary>
    Massima = 4,
}

/// <summary>
/// Which pieces actually changed when an intensity was applied, reported by whoever applied it.
/// </summary>
/// <param name="Applied">Whether anything concrete changed.</param>
/// <param name="Note">What was adjusted, or why everything stayed at default.</param>
/// <param name="ExtraOutputTokens">Output-token headroom the intensity asked for beyond the
/// operation's default. Zero when the intensity added nothing.</param>
public sealed record IntensitySupport(bool Applied, string Note, int ExtraOutputTokens = 0);

/// <summary>
/// Text form of the levels, with the establishing default in one place.
/// </summary>
public static class Intensities
{
    /// <summary>
    /// What a task gets when the user names no level and none is already chosen.
    /// </summary>
    public const ModelIntensity Predefinita = ModelIntensity.Normale;

    /// <summary>Reads a level name as the user types it, case-insensitively. Anything that
    /// is not a level is a negative, never a silent default.</summary>
    public static bool TryParse(string? testo, out ModelIntensity intensita)
    {
        intensita = Predefinita;
        if (string.IsNullOrWhiteSpace(testo))
        {
            return false;
        }
        var trim = testo.Trim();
        if (!char.IsLetter(trim[0]) || trim.Contains(','))
        {
            return false;
        }
        return Enum.TryParse(trim, ignoreCase: true, out intensita)
            && Tutte.Contains(intensita);
    }

    /// <summary>The levels a user can ask for, from lightest to heaviest. Automatica is
    /// deliberately absent.</summary>
    public static readonly IReadOnlyList<ModelIntensity> Tutte =
    [
        ModelIntensity.Rapida,
        ModelIntensity.Normale,
        ModelIntensity.Approfondita,
        ModelIntensity.Massima,
    ];

    /// <summary>
    /// The intensity in force now: the newest recorded switch, or the establishing default
    /// when none was made. Reads the log rather than a cached copy.
    /// </summary>
    public static ModelIntensity InVigore(IEnumerable<TaskEvent> eventi)
    {
        var inVigore = Predefinita;
        foreach (var evento in eventi)
        {
            if (evento.Kind == TaskEventKind.IntensitySelected)
            {
                inVigore = evento.Payload<IntensitySelectedPayload>().Intensity;
            }
        }
        return inVigore;
    }
}
