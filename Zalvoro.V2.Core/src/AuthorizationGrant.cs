namespace Zalvoro.V2.Core;

/// <summary>
/// Permiso de una clase de efecto. Principio del modelo: el permiso queda concedido sólo "mientras el sujeto
/// permanezca dentro del alcance". Aquí la unidad de medida del alcance consta del <see cref="TargetFingerprint"/>:
/// un proyecto, una sesión, un bloque y un contenido determinados para una escritura TIA; nada menos.
///
/// Un permiso se puede usar mientras no esté consumido, ni revocado, ni vencido (<see cref="IsUsable"/>).
/// </summary>
public sealed record AuthorizationGrant(
    string GrantId,
    string ProjectId,
    EffectClass Effect,
    /// <summary>Impronta del exacto bersaglio (ExpectedTarget.Fingerprint). Null = permiso no ligado a un bersaglio determinado.</summary>
    string? TargetFingerprint,
    bool SingleUse,
    bool Consumed,
    string GrantedBy,
    DateTimeOffset GrantedAt,
    DateTimeOffset? ExpiresAt,
    string? RevokedReason,
    /// <summary>
    /// Delimitación del permiso: en qué puede actuar y hasta dónde puede llegar. Null en los registros
    /// ya escritos: entonces vale para todo el proyecto (ver <see cref="Delimitazione"/>).
    /// </summary>
    AmbitoPermesso Ambito = null)
{
    /// <summary>
    /// La delimitación efectiva: un permiso sin ámbito vale, como hasta ahora, para todo el proyecto.
    /// El permiso se cuenta por su delimitación real, no por la ausencia de ésta.
    /// </summary>
    public AmbitoPermesso Delimitazione => Ambito ?? AmbitoPermesso.Tutto;

    /// <summary>Si el permiso sigue valiendo en <paramref name="now"/>: no consumido, no revocado, no vencido.</summary>
    public bool IsUsable(DateTimeOffset now)
        => !Consumed && RevokedReason is null && (ExpiresAt is null || ExpiresAt.Value > now);
}
