/*
 * Checks the project's navigation menu, recipes and history settings, and also holds the JSON
 * settings used to read and write those project files. Each check gathers every problem it finds
 * into a list of Difetto entries, each with a field key and a message, and does not stop at the
 * first one. Recipes and history get each tag through a lookup the caller supplies, and
 * CampoDelTipo gives both of them the numeric range of a PLC data type. Ricetta passes its table
 * of resolved items to ValoriDelRecord, so each tag is looked up only once. RuntimeMinimoPer
 * raises the runtime version a project asks for when it contains any of these files, and Impronta
 * hashes an ordered list of writes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Scada;

public static class BaseScada
{
    /// <summary>
    /// This is the lowest runtime version RuntimeMinimoPer will return once the project contains
    /// any file listed in FileCheChiedonoIlRuntime.
    /// </summary>
    public const string VersioneRuntimeMinima = "2.29.0";

    public const string FileTema = "progetto/tema.json";
    public const string FileNavigazione = "progetto/navigazione.json";
    public const string FileRicette = "progetto/ricette.json";
    public const string FileStorico = "progetto/storico.json";

    /// <summary>
    /// The theme file is not in this list, so a project that adds only tema.json keeps the runtime
    /// version it asked for.
    /// </summary>
    public static readonly string[] FileCheChiedonoIlRuntime = [FileNavigazione, FileRicette, FileStorico];

    public const int MassimoVociMenu = 16;

    public const int MassimoRicette = 50;

    public const int MassimoVociPerRicetta = 100;

    public const int MassimoRecordPerRicetta = 100;

    public const int MassimoSerie = 500;

    /// <summary>
    /// Names are written in camelCase but read case-insensitively, and null properties are left out
    /// when writing. Strict number handling makes a number written as a quoted string fail to
    /// deserialize.
    /// </summary>
    public static readonly JsonSerializerOptions Opzioni = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.Strict,
    };

    public static string Serializza<T>(T valore) =>
        JsonSerializer.Serialize(valore, Opzioni);

    /// <summary>
    /// A document that is just the JSON literal null deserializes to null, and this turns it into a
    /// JsonException, so callers never get null back. Malformed JSON throws from the serializer
    /// itself.
    /// </summary>
    public static T Leggi<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Opzioni)
        ?? throw new JsonException("Documento vuoto.");

    /// <summary>
    /// Paths are compared ordinally, so they must match the constants exactly, including case and
    /// the forward slash.
    /// </summary>
    public static string RuntimeMinimoPer(IEnumerable<string> file, string chiesto)
    {
        if (!file.Any(f => FileCheChiedonoIlRuntime.Contains(f, StringComparer.Ordinal)))
            return chiesto;
        // Pre-release and build suffixes are cut off before parsing: "2.30.1-beta+7" becomes
        // "2.30.1". A null request becomes empty, fails to parse, and gets the minimum.
        var attuale = (chiesto ?? "").Split('+', '-')[0].Trim();
        // "2.28.5" becomes "2.29.0", and so does "2.29", because a missing build component counts
        // as lower than 0. "3" fails to parse since Version needs at least two parts. "3.0-rc" is
        // returned unchanged, suffix included.
        if (!Version.TryParse(attuale, out var v) || !(v >= Version.Parse(VersioneRuntimeMinima)))
            return VersioneRuntimeMinima;
        return chiesto;
    }

    /// <summary>
    /// These are the built-in views a menu entry can open instead of a project page. Principale
    /// also uses this list to decide whether a main-page name is a view.
    /// </summary>
    public static readonly string[] Viste = ["allarmi", "ricette", "trend", "comandi",
                                              "parametri", "impostazioni"];

    public static readonly string[] Icone = ["casa", "sinottico", "allarme", "ricetta",
                                             "trend", "comando", "parametro", "impostazioni",
                                             "serbatoio", "motore"];

    /// <summary>
    /// Gives the value range of a numeric PLC type as doubles and says whether the type takes only
    /// integers. It returns null for any type not listed, which callers treat as non-numeric. The
    /// 64-bit bounds are rounded to the nearest double.
    /// </summary>
    public static (double Min, double Max, bool Intero)? CampoDelTipo(string tipo) => tipo switch
    {
        "Byte"           => (0d, byte.MaxValue, true),
        "SInt"           => (sbyte.MinValue, sbyte.MaxValue, true),
        "Word" or "UInt" => (0d, 65535d, true),
        "Int"            => (short.MinValue, short.MaxValue, true),
        "DWord" or "UDInt" => (0d, uint.MaxValue, true),
        "DInt"           => (int.MinValue, int.MaxValue, true),
        "LInt"           => (long.MinValue, long.MaxValue, true),
        "ULInt"          => (0d, ulong.MaxValue, true),
        "Real"           => (float.MinValue, float.MaxValue, false),
        "LReal"          => (double.MinValue, double.MaxValue, false),
        _                => null,
    };

    /// <summary>
    /// Round-trip format with the invariant culture, so messages and Impronta always use a dot for
    /// decimals and keep full precision whatever the machine's locale is.
    /// </summary>
    public static string Numero(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// pagine holds the project's page names and is searched with the collection's own Contains.
    /// </summary>
    public static IReadOnlyList<Difetto> Navigazione(NavigazioneScada n,
                                                     IReadOnlyCollection<string> pagine)
    {
        var d = new List<Difetto>();
        if (n.Versione != 1) d.Add(new Difetto("versione",
            $"Versione {n.Versione} della navigazione: questo programma legge la 1."));

        // A missing Voci array is treated as empty, so it produces the "voci" problem instead of a
        // null dereference.
        var voci = n.Voci ?? Array.Empty<VoceMenu>();
        if (voci.Count == 0) d.Add(new Difetto("voci",
            "Un menu senza voci lascia l'operatore su una pagina sola, senza un modo di uscirne."));
        if (voci.Count > MassimoVociMenu) d.Add(new Difetto("voci",
            $"{voci.Count} voci: al massimo {MassimoVociMenu}. Su un pannello da 7\" " +
            "un menu più lungo non si usa col dito."));

        var giaVisti = new HashSet<string>(StringComparer.Ordinal);
        foreach (var v in voci)
        {
            // This is only a label for messages, and it is "?" when the entry names neither a page
            // nor a view.
            var chi = v.Pagina ?? v.Vista ?? "?";
            // An entry must name exactly one of a page or a view. An entry with both or neither
            // skips every later check, so it never takes part in the duplicate test.
            if ((v.Pagina is null) == (v.Vista is null))
            {
                d.Add(new Difetto("voci",
                    $"La voce «{chi}» deve indicare una pagina OPPURE una vista, non tutte e due né nessuna."));
                continue;
            }
            if (v.Pagina is not null && !pagine.Contains(v.Pagina))
                d.Add(new Difetto("voci",
                    $"La voce cita la pagina «{v.Pagina}», che nel progetto non c'è."));
            if (v.Vista is not null && !Viste.Contains(v.Vista, StringComparer.Ordinal))
                d.Add(new Difetto("voci",
                    $"La vista «{v.Vista}» non esiste. Ci sono: {string.Join(", ", Viste)}."));
            // Duplicates are found by Identita, so a page and a view that share a name do not
            // count as the same entry.
            if (!giaVisti.Add(Identita(v)))
                d.Add(new Difetto("voci", $"«{chi}» compare due volte nel menu."));
            if (v.Icona is not null && !Icone.Contains(v.Icona, StringComparer.Ordinal))
                d.Add(new Difetto("voci",
                    $"L'icona «{v.Icona}» non esiste. Ci sono: {string.Join(", ", Icone)}."));
            // A null title is allowed. A blank title is rejected, and the 64-character limit is
            // measured on the untrimmed text.
            if (v.Titolo is not null &&
                (v.Titolo.Trim().Length == 0 || v.Titolo.Length > 64))
                d.Add(new Difetto("voci",
                    $"Il titolo della voce «{chi}» dev'essere una chiave di testo non vuota, " +
                    $"al massimo 64 caratteri."));
            if (v.RuoloMinimo is not null)
            {
                // Case matters, so "operatore" is rejected. IsDefined rejects numeric strings such
                // as "7", which TryParse accepts. A valid role on the alarms view must be
                // Visualizzatore, which puts no limit on who sees it.
                if (!Enum.TryParse<Ruolo>(v.RuoloMinimo, ignoreCase: false, out var r) ||
                    !Enum.IsDefined(r))
                    d.Add(new Difetto("voci",
                        $"Il ruolo «{v.RuoloMinimo}» della voce «{chi}» non esiste. " +
                        $"Ci sono: {string.Join(", ", Enum.GetNames<Ruolo>())}."));
                else if (v.Vista == "allarmi" && r != Ruolo.Visualizzatore)
                    d.Add(new Difetto("voci",
                        "Gli allarmi li vede chiunque sia entrato: non si riservano a un ruolo."));
            }
        }

        if (n.Principale is not null)
        {
            // The main-page name goes through Principale and is matched by Identita. So "allarmi"
            // matches the alarms view entry, while any name that is not a view must match a page
            // entry.
            var voce = voci.FirstOrDefault(v => Identita(v) == Identita(Principale(n.Principale)));
            // The role is compared as raw text with "Visualizzatore", so any other value, even one
            // that is not a valid role name, makes the main page count as restricted.
            if (voce is null)
                d.Add(new Difetto("principale",
                    $"La pagina principale «{n.Principale}» dev'essere una delle voci del menu."));
            else if (voce.RuoloMinimo is not null &&
                     voce.RuoloMinimo != Ruolo.Visualizzatore.ToString())
                d.Add(new Difetto("principale",
                    "La pagina principale la vede chiunque: è quella su cui il pannello torna da solo. " +
                    "Non può essere riservata a un ruolo."));
        }
        // 0 turns off the return. Any other value must be between 30 and 3600, so 10 and 4000 are
        // both rejected.
        if (n.RitornoAllaPrincipaleS is not (0 or >= 30 and <= 3600))
            d.Add(new Difetto("ritornoAllaPrincipaleS",
                $"{n.RitornoAllaPrincipaleS} s: il ritorno alla pagina principale va da 30 a " +
                $"3600 secondi, oppure 0 per non tornare."));
        // Only a positive return time needs a main page. A negative one has already been rejected
        // by the range check above.
        if (n.RitornoAllaPrincipaleS > 0 && n.Principale is null)
            d.Add(new Difetto("ritornoAllaPrincipaleS",
                "Un ritorno alla pagina principale senza una pagina principale non torna da nessuna parte."));
        return d;
    }

    /// <summary>
    /// Builds a menu entry from a bare name so it can be compared through Identita. A name that is
    /// also a view name always resolves to the view.
    /// </summary>
    public static VoceMenu Principale(string principale) =>
        Viste.Contains(principale, StringComparer.Ordinal)
            ? new VoceMenu(null, principale, null, null, null)
            : new VoceMenu(principale, null, null, null, null);

    /// <summary>
    /// The "pagina:" prefix keeps page keys apart from view names, so a page called "trend" does
    /// not clash with the trend view.
    /// </summary>
    public static string Identita(VoceMenu v) =>
        v.Pagina is null ? v.Vista ?? "" : "pagina:" + v.Pagina;

    /// <summary>
    /// tag returns null for a tag name the project does not have. The checks cover the name, both
    /// roles, the items, and then every record's values.
    /// </summary>
    public static IReadOnlyList<Difetto> Ricetta(RicettaScada r,
                                                 Func<string, Tag?> tag)
    {
        var d = new List<Difetto>();
        var chi = $"ricetta «{r.Nome}»";
        if (!Validazione.NomeAmmesso.IsMatch(r.Nome ?? ""))
            d.Add(new Difetto("nome", $"'{r.Nome}' non è un nome ammesso: " +
                "lettere, cifre e trattino basso, che comincia con una lettera."));
        foreach (var (campo, nome) in new[] { ("ruoloScrittura", r.RuoloScrittura),
                                              ("ruoloModifica",  r.RuoloModifica) })
        {
            // The write role and the modify role are checked in the same way. A null role name
            // fails TryParse. Roles ordered below Operatore are rejected because a recipe writes
            // to the PLC.
            if (!Enum.TryParse<Ruolo>(nome, ignoreCase: false, out var ruolo) ||
                !Enum.IsDefined(ruolo))
                d.Add(new Difetto(campo, $"{chi}: il ruolo «{nome}» non esiste."));
            else if (ruolo < Ruolo.Operatore)
                d.Add(new Difetto(campo,
                    $"{chi}: una ricetta si scrive nel PLC, e un visualizzatore non scrive. " +
                    "Almeno Operatore."));
        }

        var voci = r.Voci ?? Array.Empty<VoceRicetta>();
        if (voci.Count == 0) d.Add(new Difetto("voci",
            $"{chi}: senza voci non scrive niente."));
        if (voci.Count > MassimoVociPerRicetta) d.Add(new Difetto("voci",
            $"{chi}: {voci.Count} voci, al massimo {MassimoVociPerRicetta}."));
        string? dispositivo = null;
        var visti = new HashSet<string>(StringComparer.Ordinal);
        // This table maps each tag name to its item and its resolved tag, including unresolved
        // ones. ValoriDelRecord can then recognise values for those items without looking the tag
        // up again or reporting it as missing a second time.
        var perVoce = new Dictionary<string, (VoceRicetta D, Tag? Tag)>(StringComparer.Ordinal);
        foreach (var v in voci)
        {
            // When a tag is listed twice, only its first item is kept in perVoce.
            if (!visti.Add(v.Tag))
            {
                d.Add(new Difetto("voci", $"{chi}: il tag «{v.Tag}» compare due volte."));
                continue;
            }
            var t = tag(v.Tag);
            perVoce[v.Tag] = (v, t);
            // An unknown tag skips the rest of the checks for that item, including the device
            // comparison.
            if (t is null)
            {
                d.Add(new Difetto("voci", $"{chi}: il tag «{v.Tag}» non esiste in questo progetto."));
                continue;
            }
            if (t.Origine != OrigineTag.Plc)
                d.Add(new Difetto("voci",
                    $"{chi}: «{t.Nome}» è {t.Origine}, non un tag del PLC: una ricetta scrive nel PLC."));
            if (t.Accesso != AccessoTag.LetturaScrittura)
                d.Add(new Difetto("voci", $"{chi}: «{t.Nome}» è in sola lettura, e una ricetta che non può " +
                    "scriverlo è un elenco finto."));
            var campo = CampoDelTipo(t.Tipo);
            if (campo is null)
                d.Add(new Difetto("voci", $"{chi}: «{t.Nome}» è {t.Tipo}; una voce di ricetta è un numero."));
            // Both limits must be finite and the minimum strictly below the maximum. Only then are
            // they compared with the type's range: an Int with limits 0 to 40000 fails because its
            // maximum is 32767.
            if (!double.IsFinite(v.Minimo) || !double.IsFinite(v.Massimo) || v.Minimo >= v.Massimo)
                d.Add(new Difetto("voci", $"{chi}: per «{t.Nome}» il minimo ({Numero(v.Minimo)}) dev'essere " +
                                          $"sotto il massimo ({Numero(v.Massimo)})."));
            else if (campo is { } c)
            {
                var (min, max, _) = c;
                if (v.Minimo < min || v.Massimo > max)
                    d.Add(new Difetto("voci", $"{chi}: i limiti di «{t.Nome}» escono dal campo di un {t.Tipo} " +
                        $"({Numero(min)} … {Numero(max)})."));
            }
            // The first device seen becomes the recipe's device, and each later tag is compared
            // with it ordinally, whatever the tag's origin.
            dispositivo ??= t.DeviceId;
            if (!string.Equals(dispositivo, t.DeviceId, StringComparison.Ordinal))
                d.Add(new Difetto("voci",
                    $"{chi}: «{t.Nome}» sta su un'altra CPU. Una ricetta si scrive su una macchina sola: " +
                    "sparsa su due, scriverebbe metà di qua e metà di là, con due sessioni e due esiti da " +
                    "ricomporre."));
        }
        // A recipe with no records passes: unlike items, zero records is not a problem.
        var record = r.Record ?? Array.Empty<RecordRicetta>();
        if (record.Count > MassimoRecordPerRicetta) d.Add(new Difetto("record",
            $"{chi}: {record.Count} record, al massimo {MassimoRecordPerRicetta}."));
        var visti2 = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rec in record)
        {
            if (!Validazione.NomeAmmesso.IsMatch(rec.Nome ?? ""))
                d.Add(new Difetto("record", $"{chi}: '{rec.Nome}' non è un nome ammesso per un record."));
            // A record with a repeated name is still checked value by value.
            if (!visti2.Add(rec.Nome ?? ""))
                d.Add(new Difetto("record", $"{chi}: il record «{rec.Nome}» compare due volte."));
            d.AddRange(ValoriDelRecord(r, rec.Valori ?? Array.Empty<ValoreRicetta>(),
                                       perVoce, $"{chi}, record «{rec.Nome}»"));
        }
        return d;
    }

    /// <summary>
    /// Checks one record on its own. It builds the same table that Ricetta builds, keeping the
    /// first item for each tag.
    /// </summary>
    public static IReadOnlyList<Difetto> ValoriDelRecord(RicettaScada r,
                                                         IReadOnlyList<ValoreRicetta> valori,
                                                         Func<string, Tag?> tag, string chi) =>
        // Una voce per tag: due voci sullo stesso tag non sono un errore qui
        // (quello lo dice la ricetta), e il tag si chiede una volta sola.
        ValoriDelRecord(r, valori,
            (r.Voci ?? Array.Empty<VoceRicetta>()).GroupBy(v => v.Tag, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => (g.First(), tag(g.Key)), StringComparer.Ordinal),
            chi);

    /// <summary>
    /// Each value gets at most one of these problems, in order: repeated tag, tag not in the
    /// recipe, not finite, outside the item's limits, then not an integer for an integer type.
    /// Values for items whose tag is unresolved are still range-checked but skip the integer check.
    /// </summary>
    private static IReadOnlyList<Difetto> ValoriDelRecord(RicettaScada r, IReadOnlyList<ValoreRicetta> valori,
                                                          Dictionary<string, (VoceRicetta D, Tag? Tag)> perVoce,
                                                          string chi)
    {
        var d = new List<Difetto>();
        var visti = new HashSet<string>(StringComparer.Ordinal);
        foreach (var v in valori)
        {
            if (!visti.Add(v.Tag)) { d.Add(new Difetto("valori", $"{chi}: due valori per «{v.Tag}».")); continue; }
            // Take an Int item with limits 0 to 100. A value of 150 is reported only as out of
            // limits, while 12.5 is reported as not an integer.
            if (!perVoce.TryGetValue(v.Tag, out var voce))
            {
                d.Add(new Difetto("valori", $"{chi}: «{v.Tag}» non è una voce di questa ricetta."));
                continue;
            }
            var nome = voce.Tag?.Nome ?? v.Tag;
            if (!double.IsFinite(v.Valore)) d.Add(new Difetto("valori",
                $"{chi}: il valore di «{nome}» non è un numero finito."));
            else if (v.Valore < voce.D.Minimo || v.Valore > voce.D.Massimo)
                d.Add(new Difetto("valori",
                    $"{chi}: {Numero(v.Valore)} per «{nome}» è fuori dai limiti della ricetta " +
                    $"({Numero(voce.D.Minimo)} … {Numero(voce.D.Massimo)})."));
            else if (voce.Tag is { } tg && CampoDelTipo(tg.Tipo) is { Intero: true } c &&
                     Math.Floor(v.Valore) != v.Valore)
                d.Add(new Difetto("valori",
                    $"{chi}: «{nome}» è {tg.Tipo} e vuole un intero, non {Numero(v.Valore)}."));
        }
        // Every recipe item needs a value, so missing values are reported after every given value
        // has been checked.
        foreach (var v in r.Voci ?? Array.Empty<VoceRicetta>())
            if (!visti.Contains(v.Tag))
                d.Add(new Difetto("valori",
                    $"{chi}: manca il valore di «{perVoce.GetValueOrDefault(v.Tag).Tag?.Nome ?? v.Tag}». " +
                    "Un record incompleto scriverebbe metà ricetta e lascerebbe il resto com'era."));
        return d;
    }

    /// <summary>
    /// Each write becomes "tag=value\n", formatted with Numero, then encoded as UTF-8 and hashed
    /// with SHA-256 into 64 lowercase hex characters. The same writes given in a different order
    /// give a different hash.
    /// </summary>
    public static string Impronta(IEnumerable<(string Tag, double Valore)> scritture)
    {
        var sb = new StringBuilder();
        foreach (var (t, v) in scritture)
            sb.Append(t).Append('=').Append(Numero(v)).Append('\n');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Follows the same pattern as Ricetta: first the global limits, then each series is resolved
    /// through the tag lookup and checked.
    /// </summary>
    public static IReadOnlyList<Difetto> Storico(StoricoScada s, Func<string, Tag?> tag)
    {
        var d = new List<Difetto>();
        if (s.Versione != 1)
            d.Add(new Difetto("versione",
                $"Versione {s.Versione} dello storico: questo programma legge la 1."));
        // Days of value history are kept between 1 and 3650, storage between 10 and 100000 MB, and
        // alarm history between 7 and 3650 days.
        if (s.ConservaGiorni is < 1 or > 3650) d.Add(new Difetto("conservaGiorni",
            $"{s.ConservaGiorni} giorni: la conservazione dei valori va da 1 a 3650 giorni."));
        if (s.LimiteMb is < 10 or > 100_000) d.Add(new Difetto("limiteMb",
            $"{s.LimiteMb} MB: il limite dello storico va da 10 a 100000 MB."));
        if (s.AllarmiConservaGiorni is < 7 or > 3650)
            d.Add(new Difetto("allarmiConservaGiorni",
                $"{s.AllarmiConservaGiorni} giorni: lo storico degli allarmi si conserva da 7 a " +
                $"3650 giorni."));

        var serie = s.Serie ?? Array.Empty<SerieStorico>();
        if (serie.Count > MassimoSerie) d.Add(new Difetto("serie",
            $"{serie.Count} serie: al massimo {MassimoSerie}."));
        var visti = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in serie)
        {
            // A repeated tag is reported once and then skipped, and so is a tag that cannot be
            // resolved.
            if (!visti.Add(r.Tag))
            {
                d.Add(new Difetto("serie", $"Il tag «{r.Tag}» è storicizzato due volte."));
                continue;
            }
            var t = tag(r.Tag);
            if (t is null)
            {
                d.Add(new Difetto("serie", $"Il tag «{r.Tag}» non esiste in questo progetto."));
                continue;
            }
            if (t.Origine != OrigineTag.Plc)
                d.Add(new Difetto("serie", $"«{t.Nome}» è {t.Origine}: il runtime storicizza quello che legge " +
                                           "dal PLC."));
            // A tag type that CampoDelTipo does not list, such as a boolean, cannot be logged as a
            // series.
            if (CampoDelTipo(t.Tipo) is null)
                d.Add(new Difetto("serie", $"«{t.Nome}» è {t.Tipo}: lo storico registra numeri. " +
                    "Un booleano è già negli allarmi e nel sinottico."));
            // The sampling interval must be between 1 and 3600 seconds. A deadband of 0 is
            // allowed, but it must be finite and not negative.
            if (r.OgniS is < 1 or > 3600)
                d.Add(new Difetto("serie", $"«{t.Nome}»: un punto ogni {r.OgniS} s. " +
                                           "Si va da 1 a 3600 secondi."));
            if (!double.IsFinite(r.Banda) || r.Banda < 0)
                d.Add(new Difetto("serie",
                    $"«{t.Nome}»: la banda morta dev'essere un numero non negativo."));
        }
        return d;
    }
}

/// <summary>
/// The menu document. Navigazione reads only Versione 1, treats a null Voci as empty, and treats
/// RitornoAllaPrincipaleS as seconds, with 0 meaning never return.
/// </summary>
public sealed record NavigazioneScada(int Versione, string? Principale, int RitornoAllaPrincipaleS,
                                      IReadOnlyList<VoceMenu> Voci);
