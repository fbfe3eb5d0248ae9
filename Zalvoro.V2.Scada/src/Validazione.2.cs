/*
 * Checks the devices, connections and tags of a project and gathers every problem as a Difetto
 * with a field key and an Italian message, without throwing. Driver options and endpoint details
 * are passed to Bersagli. The device-aware Tag overload takes its allowed types from the driver's
 * registry entry and its address rules from IndirizziPlc. S7 devices, unknown devices and
 * unregistered drivers use the fixed TipiAmmessi list, and both paths end in TagComune.
 * Sovrapposizioni works across the whole tag list, and no method keeps state between calls.
 */
namespace Zalvoro.V2.Scada;

using System.Text.RegularExpressions;
using Zalvoro.V2.Drivers;

/// <summary>Un difetto di forma nel progetto, legato al campo
/// da correggere e al motivo in italiano chiaro.</summary>
public sealed record Difetto(string Campo, string Motivo);

/// <summary>
/// Il controllo di forma del progetto: dispositivi, recapiti e tag.
/// </summary>
public static class Validazione
{
    /// <summary>I tipi di dato ammessi per un tag quando non c'è un driver
    /// che dichiari i suoi.</summary>
    public static readonly string[] TipiAmmessi =
        ["Bool", "Byte", "Word", "DWord", "Int", "DInt", "UInt", "UDInt",
         "Real", "LReal", "Time", "Char", "String"];

    /// <summary>I nomi ammessi: una lettera, poi lettere, cifre e trattino
    /// basso, al massimo 64 caratteri in tutto.</summary>
    public static readonly Regex NomeAmmesso = new("^[A-Za-z][A-Za-z0-9_]{0,63}$",
        RegexOptions.Compiled);

    /// <summary>Un bool e un numerico secondo il
    /// tipo dichiarato.</summary>
    public static bool Booleano(string tipo) => string.Equals(tipo, "Bool", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Unlike Booleano, this match is case-sensitive, so "Int" is numeric but "int" is not; it
    /// accepts SInt, LInt and ULInt, which are absent from TipiAmmessi.
    /// </summary>
    public static bool Numerico(string tipo) => tipo is "Byte" or "Word" or "DInt" or "UInt" or "Real"
        or "SInt" or "LInt" or "DWord" or "UDInt" or "LReal" or "ULInt" or "Int";

    /// <summary>Nome, driver conosciuto, chiave TIA e opzioni
    /// del dispositivo.</summary>
    public static IReadOnlyList<Difetto> Dispositivo(Dispositivo d)
    {
        // Every check runs whatever earlier ones found, so one device can yield several defects.
        var errori = new List<Difetto>();
        // "Valvola_2" passes, while "2Valvola" breaks the leading-letter rule and "Valvola-2" the
        // character set.
        if (!NomeAmmesso.IsMatch(d.Nome))
            errori.Add(new("nome", $"'{d.Nome}' non è un nome ammesso: lettere, cifre e " +
                                   "trattino basso, che comincia con una lettera."));
        if (string.IsNullOrWhiteSpace(d.Driver))
            errori.Add(new("driver", "Il driver non è dichiarato: senza, non si sa come si " +
                                     "parla con questo dispositivo."));
        else if (DriverRegistry.Find(d.Driver) == null)
            errori.Add(new("driver",
                $"'{d.Driver}' non è un protocollo conosciuto. Conosciuti: " +
                $"{string.Join(", ", Protocolli.Tutti)}. " +
                "Un nome sconosciuto non diventa S7: parlare S7 con un altro PLC darebbe " +
                "valori plausibili e sbagliati."));
        // Protocollo is derived from Driver, so the key is required only for a Plc whose driver
        // maps to S7; an Hmi on S7 needs none.
        if (d.Genere == GenereDispositivo.Plc
            && d.Protocollo == "S7"
            && string.IsNullOrWhiteSpace(d.ChiaveTia))
            errori.Add(new("chiaveTia", "Una CPU senza chiave TIA non si può legare al progetto " +
                                        "TIA: export e import non saprebbero su quale lavorare."));

        // Count through a null Opzioni gives null, and null > 0 is false, so an S7 device with no
        // options skips Bersagli, while other registered protocols are checked even without
        // options.
        if (DriverRegistry.Find(d.Driver) != null && (d.Protocollo != "S7" || d.Opzioni?.Count > 0))
            foreach (var motivo in Bersagli.ControllaDispositivo(d.Protocollo, d.Opzioni))
                errori.Add(new("opzioni", motivo));
        return errori;
    }

    /// <summary>Host, porta, rack, slot e tempi del recapito.</summary>
    public static IReadOnlyList<Difetto> Recapito(Recapito r, Dispositivo d)
    {
        var errori = new List<Difetto>();
        // Un S7 senza parametri propri salta Bersagli; i tempi si controllano lo stesso.
        var s7SenzaParametri = d.Protocollo == "S7" && r.Parametri is not { Count: > 0 };
        // Off S7 both values must be zero, so Rack 0 with Slot 1 is already a defect.
        if (d.Protocollo != "S7" && (r.Rack != 0 || r.Slot != 0))
            errori.Add(new("recapito", $"Rack e slot sono di S7: con {d.Protocollo} non si usano."));

        // Bersagli.Costruisci gets both the device options and the connection parameters; only its
        // Errori list is used, one "recapito" defect per entry.
        if (!s7SenzaParametri)
            foreach (var motivo in Bersagli.Costruisci(
                         d.Protocollo, r.Host, r.Porta, r.Rack, r.Slot, d.Opzioni, r.Parametri).Errori)
                errori.Add(new("recapito", motivo));

        // The two periods are checked independently, so both at zero give two defects.
        if (r.PollMs <= 0) errori.Add(new("pollMs", "Il periodo di acquisizione dev'essere maggiore di zero."));
        if (r.ScadutoDopoMs <= 0) errori.Add(new("scadutoDopoMs", "Senza un tempo di scadenza un campione vecchio di " +
                                                                "un'ora sembrerebbe attuale."));
        return errori;
    }

    /// <summary>Coerenza di un tag col progetto e col driver
    /// del suo dispositivo.</summary>
    public static IReadOnlyList<Difetto> Tag(Tag t, IReadOnlyList<Dispositivo> dispositivi)
    {
        // The set is ordinal, so "Plc1" and "plc1" count as different devices in TagComune.
        var specifici = dispositivi.Select(d => d.DeviceId).ToHashSet(StringComparer.Ordinal);
        var disp = dispositivi.FirstOrDefault(x => string.Equals(x.DeviceId, t.DeviceId, StringComparison.Ordinal));
        // A missing device goes to the fixed-list overload, where TagComune then reports it as not
        // existing.
        if (disp is null || disp.Protocollo == "S7") return Tag(t, specifici);
        var registro = DriverRegistry.Find(disp.Driver);
        if (registro is null) return Tag(t, specifici);

        // String forms of the driver's types, used only in the message.
        var ammessi = registro.SupportedTypes.Select(x => x.ToString()).ToArray();
        // A type passes only if IndirizziPlc.Tipo parses it and the registry entry lists the
        // parsed value.
        var errori = TagComune(t, specifici, nome => IndirizziPlc.Tipo(nome) is { } p && registro.SupportedTypes.Contains(p),
            $"Tipo '{t.Tipo}' non gestito con {registro.Protocol}. Ammessi: {string.Join(", ", ammessi)}.");
        // The address is examined only when TagComune had nothing to say about it or about the
        // type, which avoids a second defect on the same problem.
        if (t.Origine == OrigineTag.Plc && !string.IsNullOrWhiteSpace(t.Indirizzo)
            && IndirizziPlc.Tipo(t.Tipo) is { } tipoPlc && registro.SupportedTypes.Contains(tipoPlc))
        {
            // Controlla returns null for a valid address and sets sola when the address lies in a
            // table the protocol cannot write.
            var motivo = IndirizziPlc.Controlla(registro.Protocol, t.Indirizzo, tipoPlc,
                disp.Opzioni, out var sola);
            // The branches are exclusive: a bad address gives one defect, and only a valid one
            // goes on to the table rule, then to PercheNonScrivibile.
            if (motivo != null)
                errori.Add(new("indirizzo", motivo));
            else if (sola && t.Accesso == AccessoTag.LetturaScrittura)
                errori.Add(new("accesso", $"{t.Indirizzo} sta in una tabella che {registro.Protocol} " +
                    "non permette di scrivere (ingressi discreti e registri d'ingresso): il tag " +
                    "è in sola lettura."));
            else if (t.Accesso == AccessoTag.LetturaScrittura
                     && IndirizziPlc.PercheNonScrivibile(registro.Protocol, t.Indirizzo, tipoPlc,
                            disp.Opzioni) is { } no)
                errori.Add(new("accesso", no));
        }
        return errori;
    }
    /// <summary>
    /// TipiAmmessi is compared case-insensitively, while device existence follows the comparer of
    /// the collection passed in.
    /// </summary>
    public static IReadOnlyList<Difetto> Tag(Tag t, IReadOnlyCollection<string> deviceIdEsistenti) =>
        TagComune(t, deviceIdEsistenti, nome => TipiAmmessi.Contains(nome, StringComparer.OrdinalIgnoreCase),
            $"Tipo '{t.Tipo}' non gestito. Ammessi: {string.Join(", ", TipiAmmessi)}.");

    private static List<Difetto> TagComune(Tag t, IReadOnlyCollection<string> deviceIdEsistenti,
        Func<string, bool> tipoAmmesso, string seTipoNonAmmesso)
    {
        var errori = new List<Difetto>();
        if (!NomeAmmesso.IsMatch(t.Nome))
            errori.Add(new("nome", $"'{t.Nome}' non è un nome ammesso: lettere, cifre e " +
                                   "trattino basso, che comincia con una lettera."));
        if (!tipoAmmesso(t.Tipo))
            errori.Add(new("tipo", seTipoNonAmmesso));
        if (!deviceIdEsistenti.Contains(t.DeviceId))
            errori.Add(new("dispositivo", $"Il dispositivo '{t.DeviceId}' non esiste in " +
                                          "questo progetto."));
        // Together with the next check, an address is required for Plc origin and refused for
        // every other origin.
        if (t.Origine == OrigineTag.Plc && string.IsNullOrWhiteSpace(t.Indirizzo))
            errori.Add(new("indirizzo", "Un tag che viene dal PLC senza indirizzo non si " +
                                        "può leggere."));
        if (t.Origine != OrigineTag.Plc && !string.IsNullOrWhiteSpace(t.Indirizzo))
            errori.Add(new("indirizzo", $"Un tag di origine '{t.Origine}' non ha un " +
                                        "indirizzo sul PLC: toglilo, o dichiaralo di " +
                                        "origine plc."));
        if (t.ScadutoDopoMs <= 0)
            errori.Add(new("scadutoDopoMs", "Senza un tempo di scadenza un campione vecchio di " +
                                            "un'ora sembrerebbe attuale."));
        if (t.Decimali is < 0 or > 9)
            errori.Add(new("decimali", "I decimali vanno da 0 a 9."));
        if (t.Scala is { } s)
        {
            // Booleano ignores case, so a "bool" tag with a scale is flagged as well.
            if (Booleano(t.Tipo))
                errori.Add(new("scala", "Un Bool non si scala: o è vero o è falso."));
            // Epsilon is the smallest positive double, so only equal bounds are caught: 4 and 4
            // fail, 4 and 4.001 pass.
            if (Math.Abs(s.GrezzoMax - s.GrezzoMin) < double.Epsilon)
                errori.Add(new("scala", "L'intervallo grezzo è nullo: la scala dividerebbe per zero."));
        }
        return errori;
    }

    /// <summary>Tag diversi sullo stesso indirizzo dello stesso
    /// dispositivo: se almeno uno è scrivibile, scrivere l'uno cambia
    /// l'altro.</summary>
    public static IReadOnlyList<Difetto> Sovrapposizioni(IReadOnlyList<Tag> tag)
    {
        var errori = new List<Difetto>();
        // Grouping by DeviceId keeps the same address on two devices from counting as an overlap.
        foreach (var pianta in tag.Where(t => t.Origine == OrigineTag.Plc
                                           && !string.IsNullOrWhiteSpace(t.Indirizzo))
                                  .GroupBy(t => t.DeviceId))
            foreach (var gruppo in pianta.Select(t => (t, chiave: t.Indirizzo.Replace(" ", "")
                                                                   .ToUpperInvariant()))
                                         .GroupBy(x => x.chiave)
                                         .Where(g => g.Count() > 1))
            {
                // Keys drop spaces and are upper-cased, so "db1.dbx 0.0" and "DB1.DBX0.0" collide,
                // and the message shows the normalized form.
                var nomi = gruppo.Select(x => x.t.Nome).ToList();
                // One writable tag selects the stronger message; read-only duplicates are still
                // reported.
                var scrivibile = gruppo.Any(x => x.t.Accesso == AccessoTag.LetturaScrittura);
                errori.Add(new("indirizzo", $"{string.Join(" e ", nomi)} puntano allo stesso indirizzo " +
                    $"{gruppo.Key}" +
                    (scrivibile
                        ? " e almeno uno è scrivibile: scrivere l'uno cambierebbe l'altro, e il " +
                          "valore che torna indietro sembrerebbe un guasto del campo."
                        : ", entrambi in sola lettura: è ammesso, ma è quasi sempre un errore di " +
                          "battitura.")));
            }
        return errori;
    }
}
