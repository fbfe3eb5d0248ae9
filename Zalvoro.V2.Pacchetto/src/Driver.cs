using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Pacchetto;

/// <summary>
/// I driver che un pacchetto può chiedere: quelli del catalogo di <c>Zalvoro.V2.Drivers</c>,
/// scritti in una qualunque forma che <see cref="Protocolli.Normalizza"/> riconosce.
/// </summary>
public static class Driver
{
    /// <summary>Vero se il driver è nel catalogo di questo runtime.</summary>
    public static bool Conosciuto(string? nome) =>
        !string.IsNullOrWhiteSpace(nome) && DriverRegistry.Find(nome) is not null;

    /// <summary>Il perché un driver sconosciuto non si apre.</summary>
    public static string NonConosciuto(string? nome) =>
        $"Il driver «{nome}» non è nel catalogo di questo runtime. Conosciuti: {string.Join(", ", Protocolli.Tutti)}. " +
        "Non lo sostituisco con un altro: parlare il protocollo sbagliato darebbe valori plausibili e sbagliati.";
}
