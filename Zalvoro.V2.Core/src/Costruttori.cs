namespace Zalvoro.V2.Core;

public static class Costruttori
{
    public const string Siemens = "siemens";
    public const string Rockwell = "rockwell";

    // Schneider is deliberately two products, not one: Machine Expert and
    // Control Expert each get their own id.
    public const string SchneiderMachineExpert = "schneider-machine-expert";
    public const string SchneiderControlExpert = "schneider-control-expert";
    public const string Codesys = "codesys";
    public const string Beckhoff = "beckhoff";

    public static string Normalizza(string? id)
        => string.IsNullOrWhiteSpace(id) ? Siemens : id.Trim().ToLowerInvariant();

    public static bool ESiemens(string? id) => Normalizza(id) == Siemens;
}
