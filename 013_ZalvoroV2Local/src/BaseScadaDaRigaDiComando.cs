using System.Reflection;

namespace Zalvoro.V2.Local;

/// <summary>
/// Il comando `--base-scada` della riga di comando e la versione di questo
/// programma, senza il suffisso di build.
/// </summary>
public static class BaseScadaDaRigaDiComando
{
    public const string Comando = "--base-scada";

    public static string VersioneDiQuestoProgramma() =>
        (typeof(BaseScadaDaRigaDiComando).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(BaseScadaDaRigaDiComando).Assembly.GetName().Version?.ToString(3) ?? "2.29.0")
            .Split('+')[0];
}
