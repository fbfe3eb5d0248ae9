/*
 * Holds the limits of a permission, as working copy, CPU, allowed operations and block, where an
 * empty field leaves that limit open. Copre checks a tool call's attributes against each set limit
 * in a fixed order (operation, copy, CPU, block) and returns the first mismatch as the reason.
 * Descrivi summarises the set limits. Json and Leggi serialise the record, and a blank or null
 * result reads back as the unrestricted Tutto.
 */
using System.Text.Json;

namespace Zalvoro.V2.Core;

public sealed record AmbitoPermesso(
    string CopiaDiLavoro = "", string Dispositivo = "", IReadOnlyList<string>? Operazioni = null, string Blocco = "")
{
    /// <summary>
    /// Every field is empty here, so Delimitato is false and Copre accepts any call.
    /// </summary>
    public static readonly AmbitoPermesso Tutto = new();
    public const string ChiaveCopia = "copia";
    public const string ChiaveCopiaVerificata = "copia_di_lavoro_verificata";
    public const string ChiaveDispositivo = "dispositivo";
    public const string ChiaveBlocco = "blocco";

    /// <summary>
    /// A null list counts as empty, which means any tool name passes the operation check.
    /// </summary>
    public IReadOnlyList<string> Ammesse => Operazioni ?? Array.Empty<string>();

    public bool Delimitato =>
        CopiaDiLavoro.Length > 0 || Dispositivo.Length > 0 || Ammesse.Count > 0 || Blocco.Length > 0;

    public (bool Coperta, string Motivo) Copre(string nomeStrumento, IReadOnlyDictionary<string, string> attributi)
    {
        // Tool names must match exactly, with case counting.
        if (Ammesse.Count > 0 && !Ammesse.Contains(nomeStrumento, StringComparer.Ordinal))
        {
            return (false, $"il permesso vale per {string.Join(", ", Ammesse)}, non per «{nomeStrumento}»");
        }

        if (CopiaDiLavoro.Length > 0)
        {
            // Once a copy is set, a missing or empty attribute fails rather than passing.
            if (!attributi.TryGetValue(ChiaveCopia, out var detta) || detta.Length == 0)
            {
                return (false, "il permesso è legato a una copia di lavoro precisa, e questa operazione non dichiara su quale copia sta lavorando");
            }

            if (!Uguali(detta, CopiaDiLavoro))
            {
                return (false, $"il permesso vale per la copia «{CopiaDiLavoro}», non per «{detta}»");
            }
        }

        if (Dispositivo.Length > 0)
        {
            if (!attributi.TryGetValue(ChiaveDispositivo, out var detto) || detto.Length == 0)
            {
                return (false, "il permesso è legato a una CPU precisa, e questa operazione non dichiara su quale CPU sta lavorando");
            }

            // The CPU is compared with case counting, while the block check further down ignores
            // case.
            if (!string.Equals(detto, Dispositivo, StringComparison.Ordinal))
            {
                return (false, $"il permesso vale per la CPU «{Dispositivo}», non per «{detto}»");
            }
        }

        if (Blocco.Length > 0)
        {
            if (!attributi.TryGetValue(ChiaveBlocco, out var detto) || detto.Length == 0)
            {
                return (false, "il permesso e' legato a un blocco preciso, e questa operazione non dichiara su quale blocco sta scrivendo");
            }

            if (!string.Equals(detto, Blocco, StringComparison.OrdinalIgnoreCase))
            {
                return (false, $"il permesso vale per il blocco «{Blocco}», non per «{detto}»");
            }
        }

        return (true, "");
    }

    /// <summary>
    /// Turns '/' into the platform separator and trims trailing separators, ignoring case only on
    /// Windows. For example, on Windows "C:/w/A/" and "c:\w\a" compare equal.
    /// </summary>
    private static bool Uguali(string a, string b)
    {
        static string N(string p) =>
            p.Replace('/', System.IO.Path.DirectorySeparatorChar).TrimEnd(System.IO.Path.DirectorySeparatorChar);
        return string.Equals(N(a), N(b), OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    public string Descrivi()
    {
        if (!Delimitato)
        {
            return "tutto il progetto, senza delimitazione";
        }
        return string.Join("; ", Pezzi());
    }

    /// <summary>
    /// Yields its parts in the order copy, CPU, block, operations, which differs from the order of
    /// the checks in Copre.
    /// </summary>
    private IEnumerable<string> Pezzi()
    {
        if (CopiaDiLavoro.Length > 0)
        {
            yield return "copia " + CopiaDiLavoro;
        }

        if (Dispositivo.Length > 0)
        {
            yield return "CPU " + Dispositivo;
        }

        if (Blocco.Length > 0)
        {
            yield return "blocco " + Blocco;
        }

        if (Ammesse.Count > 0)
        {
            yield return "operazioni " + string.Join(", ", Ammesse);
        }
    }

    public string Json() => JsonSerializer.Serialize(this, JsonOpts.Default);

    /// <summary>
    /// Whitespace input or a JSON null gives Tutto instead of a null record.
    /// </summary>
    public static AmbitoPermesso Leggi(string json) =>
        string.IsNullOrWhiteSpace(json)
            ? Tutto
            : JsonSerializer.Deserialize<AmbitoPermesso>(json, JsonOpts.Default) ?? Tutto;
}
