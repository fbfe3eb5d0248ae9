/*
 * Checks devices, their connection settings and tags against the domain rules. Each defect is
 * collected as a Difetto with a field key and an Italian message, and nothing is thrown. Device
 * and connection checks hand option and address details to Bersagli. Tag checks take the allowed
 * types from the driver registry for non-S7 devices and use the fixed TipiAmmessi list otherwise;
 * both paths share TagComune. Sovrapposizioni looks across the whole tag list for PLC tags of one
 * device that share an address. Apart from the shared regex and type list the methods hold no
 * state and can be called in any order.
 */
using System.Text.RegularExpressions;

using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Scada;

/// <summary>
/// Le regole del dominio.
///
/// Ritorna la lista dei difetti invece di lanciare eccezioni: chi importa ne vuole cinquanta e
/// pulite, non la prima e basta.
/// </summary>
public static class Validazione
{
    /// <summary>
    /// Un nome ammesso comincia con una lettera e prosegue con lettere, cifre o trattino basso,
    /// fino a 64 caratteri.
    /// </summary>
    public static readonly System.Text.RegularExpressions.Regex NomeAmmesso =
        new(@"^[A-Za-z][A-Za-z0-9_]{0,63}$", RegexOptions.Compiled);

    /// <summary>
    /// I tipi su cui ragioniamo. È un sottoinsieme di quelli che S7 sa parlare: parliamo dei
    /// tipi che riusciamo a trattare, non di quelli possibili.
    /// </summary>
    public static readonly string[] TipiAmmessi =
        ["Bool", "Byte", "Word", "DWord", "Int", "DInt", "UInt", "UDInt", "Real", "LReal", "Time", "Char", "String"];

    /// <summary>
    /// Case-insensitive, so "bool" and "BOOL" also count; TagComune uses it to refuse scaling on a
    /// Bool.
    /// </summary>
    public static bool Booleano(string tipo)
        => string.Equals(tipo, "Bool", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching here is case-sensitive.
    /// </summary>
    public static bool Numerico(string tipo) => tipo switch
    {
        "Byte" or "Word" or "DInt" or "UInt" or "Real" or "SInt" or "LInt"
        or "DWord" or "UDInt" or "LReal" or "ULInt" or "Int" => true,
        _ => false
    };

    /// <summary>
    /// All checks run, so one device can yield several defects at once, such as a bad name together
    /// with an unknown driver.
    /// </summary>
    public static IReadOnlyList<Difetto> Dispositivo(Dispositivo d)
    {
        List<Difetto> errori = [];
        // For example "Pompa_1" passes, while "1Pompa" or "Pompa-1" fail.
        if (!NomeAmmesso.IsMatch(d.Nome))
            errori.Add(new Difetto("nome",
                $"'{d.Nome}' non è un nome ammesso: lettere, cifre e trattino basso, che comincia con una lettera."));
        // A blank driver also makes the registry lookup below fail, so the method returns before
        // any option check.
        if (string.IsNullOrWhiteSpace(d.Driver))
            errori.Add(new Difetto("driver",
                "Il driver non è dichiarato: senza, non si sa come si parla con questo dispositivo."));
        else if (DriverRegistry.Find(d.Driver) == null)
            errori.Add(new Difetto("driver",
                $"'{d.Driver}' non è un protocollo conosciuto. Conosciuti: {string.Join(", ", Protocolli.Tutti)}. " +
                "Un nome sconosciuto non diventa S7: parlare S7 con un altro PLC darebbe valori plausibili e sbagliati."));

        // La chiave TIA è di S7: non la si può richiedere per tutti i driver.
        if (d.Genere == GenereDispositivo.Plc && d.Protocollo == "S7" && string.IsNullOrWhiteSpace(d.ChiaveTia))
            errori.Add(new Difetto("chiaveTia",
                "Una CPU senza chiave TIA non si può legare al progetto TIA: export e import non saprebbero su quale lavorare."));

        // Le opzioni sono del driver: senza driver conosciuto non c'è nulla da controllare.
        if (DriverRegistry.Find(d.Driver) == null)
            return errori;

        // S7 senza opzioni: nulla da controllare.
        if (d.Protocollo == "S7" && (d.Opzioni is null || d.Opzioni.Count == 0))
            return errori;

        // Each problem string from Bersagli becomes its own defect under the "opzioni" key.
        foreach (var problema in Bersagli.ControllaDispositivo(d.Protocollo, d.Opzioni))
            errori.Add(new Difetto("opzioni", problema));
        return errori;
    }

    public static IReadOnlyList<Difetto> Recapito(Recapito r, Dispositivo d)
    {
        List<Difetto> errori = [];
        // An S7 connection with no parameters skips the Bersagli checks; poll and expiry are still
        // checked.
        var s7SenzaParametri = d.Protocollo == "S7" && r.Parametri is not { Count: > 0 };

        // Rack e slot sono sintassi di S7.
        if (d.Protocollo != "S7" && (r.Rack != 0 || r.Slot != 0))
            errori.Add(new Difetto("recapito", $"Rack e slot sono di S7: con {d.Protocollo} non si usano."));

        // Bersagli validates host, port, rack, slot and the device's options together; its errors
        // are reported under "recapito".
        if (!s7SenzaParametri)
        {
            var b = Bersagli.Costruisci(d.Protocollo, r.Host, r.Porta, r.Rack, r.Slot, d.Opzioni, r.Parametri);
            foreach (var e in b.Errori)
                errori.Add(new Difetto("recapito", e));
        }
        // The two periods are checked independently, so a connection with both at zero gives two
        // defects.
        if (r.PollMs <= 0)
            errori.Add(new Difetto("pollMs", "Il periodo di acquisizione dev'essere maggiore di zero."));
        if (r.ScadutoDopoMs <= 0)
            errori.Add(new Difetto("scadutoDopoMs", "Senza un tempo di scadenza un campione vecchio di un'ora sembrerebbe attuale."));
        return errori;
    }

    public static IReadOnlyList<Difetto> Tag(Tag t, IReadOnlyList<Dispositivo> dispositivi)
    {
        // Built once per call so that TagComune can test existence with an ordinal, case-sensitive
        // match.
        var acquisizione = dispositivi.Select(d => d.DeviceId).ToHashSet(StringComparer.Ordinal);
        // The tag's own device, if any. A missing device, an S7 device or an unregistered driver
        // all fall back to the S7 type list through the other overload, where the missing device
        // is then reported.
        var carta = dispositivi.FirstOrDefault(d => string.Equals(d.DeviceId, t.DeviceId, StringComparison.Ordinal));
        // I tipi del driver, non TipiAmmessi di S7.
        if (carta is not { Protocollo: not "S7" } || DriverRegistry.Find(carta.Driver) is not { } registro)
            return Tag(t, acquisizione);

        // Only used to list the accepted types in the message.
        var ammessi = registro.SupportedTypes.Select(x => x.ToString()).ToArray();
        // A type is accepted only if IndirizziPlc.Tipo can parse it and the driver declares that
        // parsed type as supported.
        var errori = TagComune(t, acquisizione,
            tipo => IndirizziPlc.Tipo(tipo) is { } p && registro.SupportedTypes.Contains(p),
            $"Tipo '{t.Tipo}' non gestito con {registro.Protocol}. Ammessi: {string.Join(", ", ammessi)}.");

        // L'indirizzo va controllato col tipo del tag e col protocollo del driver.
        if (t.Origine == OrigineTag.Plc && !string.IsNullOrWhiteSpace(t.Indirizzo)
            && IndirizziPlc.Tipo(t.Tipo) is { } tp
            && registro.SupportedTypes.Contains(tp))
        {
            // Controlla returns a diagnosis message, or null when the address is valid. Its out
            // flag marks addresses in tables the protocol cannot write.
            var diagnosi = IndirizziPlc.Controlla(registro.Protocol, t.Indirizzo, tp,
                carta.Opzioni, out var stoSoloInLettura);
            // The read-only check applies only to a valid address, so a bad address gives one
            // defect and not two.
            if (diagnosi != null)
                errori.Add(new Difetto("indirizzo", diagnosi));
            else if (stoSoloInLettura && t.Accesso == AccessoTag.LetturaScrittura)
                errori.Add(new Difetto("accesso", $"{t.Indirizzo} sta in una tabella che {registro.Protocol} non permette di scrivere (ingressi discreti e registri d'ingresso): il tag è in sola lettura."));
        }
        return errori;
    }

    /// <summary>
    /// Uses the fixed S7 list, compared case-insensitively; the driver-aware overload calls this
    /// when it has no registered driver to consult.
    /// </summary>
    public static IReadOnlyList<Difetto> Tag(Tag t, IReadOnlyCollection<string> deviceIdEsistenti)
        => TagComune(t, deviceIdEsistenti,
            tipo => TipiAmmessi.Contains(tipo, StringComparer.OrdinalIgnoreCase),
            $"Tipo '{t.Tipo}' non gestito. Ammessi: {string.Join(", ", TipiAmmessi)}.");

    /// <summary>
    /// Shared by both Tag overloads. Only the type test and its message differ between them.
    /// </summary>
    private static List<Difetto> TagComune(Tag t, IReadOnlyCollection<string> deviceIdEsistenti,
        Func<string, bool> tipoAmmesso, string seTipoNonAmmesso)
    {
        List<Difetto> errori = [];
        if (!NomeAmmesso.IsMatch(t.Nome))
            errori.Add(new Difetto("nome",
                $"'{t.Nome}' non è un nome ammesso: lettere, cifre e trattino basso, che comincia con una lettera."));
        if (!tipoAmmesso(t.Tipo))
            errori.Add(new Difetto("tipo", seTipoNonAmmesso));
        // The existence test uses whatever comparison the passed collection carries.
        if (!deviceIdEsistenti.Contains(t.DeviceId))
            errori.Add(new Difetto("dispositivo", $"Il dispositivo '{t.DeviceId}' non esiste in questo progetto."));
        // Together with the next check, a tag has an address exactly when its origin is Plc.
        if (t.Origine == OrigineTag.Plc && string.IsNullOrWhiteSpace(t.Indirizzo))
            errori.Add(new Difetto("indirizzo", "Un tag che viene dal PLC senza indirizzo non si può leggere."));
        if (t.Origine != OrigineTag.Plc && !string.IsNullOrWhiteSpace(t.Indirizzo))
            errori.Add(new Difetto("indirizzo", $"Un tag di origine '{t.Origine}' non ha un indirizzo sul PLC: toglilo, o dichiaralo di origine plc."));
        if (t.ScadutoDopoMs <= 0)
            errori.Add(new Difetto("scadutoDopoMs", "Senza un tempo di scadenza un campione vecchio di un'ora sembrerebbe attuale."));
        if (t.Decimali is < 0 or > 9)
            errori.Add(new Difetto("decimali", "I decimali vanno da 0 a 9."));

        var scala = t.Scala;
        if (scala != null)
        {
            if (Booleano(t.Tipo))
                errori.Add(new Difetto("scala",
                    "Un Bool non si scala: o è vero o è falso."));
            // Since Epsilon is the smallest positive double, in practice only equal bounds are
            // flagged: GrezzoMin 4 and GrezzoMax 4 give a difference of 0.
            if (Math.Abs(scala.GrezzoMax - scala.GrezzoMin) < double.Epsilon)
                errori.Add(new Difetto("scala",
                    "L'intervallo grezzo è nullo: la scala dividerebbe per zero."));
        }
        return errori;
    }

    /// <summary>
    /// Due tag che puntano allo stesso indirizzo sullo stesso PLC. Il confronto è per dispositivo:
    /// due PLC diversi con lo stesso indirizzo sono due tag distinti e va bene così.
    /// </summary>
    public static IReadOnlyList<Difetto> Sovrapposizioni(IReadOnlyList<Tag> tag)
    {
        List<Difetto> errori = [];
        // Only PLC tags with an address can overlap, and grouping by DeviceId keeps equal
        // addresses on different devices apart.
        foreach (var gruppo in tag.Where(t => t.Origine == OrigineTag.Plc && !string.IsNullOrWhiteSpace(t.Indirizzo)).GroupBy(t => t.DeviceId))
        {
            // L'indirizzo uguale va confrontato senza spazi e senza differenze di maiuscole: il
            // programma di produzione lo scrive come gli viene.
            var normalizzati = gruppo.Select(t => (Tag: t, Indirizzo: t.Indirizzo.Replace(" ", "").ToUpperInvariant())).ToList();
            // Each address shared by two or more tags gives one defect that names all of them.
            foreach (var stesso in normalizzati.GroupBy(x => x.Indirizzo).Where(g => g.Count() > 1))
            {
                var nomi = stesso.Select(x => x.Tag.Nome).ToList();
                // A single writable tag in the group switches to the stronger message.
                var diCuiScrivibili = stesso.Any(x => x.Tag.Accesso == AccessoTag.LetturaScrittura);
                errori.Add(new Difetto("indirizzo",
                    $"{string.Join(" e ", nomi)} puntano allo stesso indirizzo {stesso.Key}" +
                    (diCuiScrivibili
                        ? " e almeno uno è scrivibile: scrivere l'uno cambierebbe l'altro, e il valore che torna indietro sembrerebbe un guasto del campo."
                        : ", entrambi in sola lettura: è ammesso, ma è quasi sempre un errore di battitura.")));
            }
        }
        return errori;
    }
}
