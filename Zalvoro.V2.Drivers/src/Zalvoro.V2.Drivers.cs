/*
 * Turns a PLC target into a driver object, and turns address text into checked Modbus and OPC UA
 * address records. FabbricaDriver.Apri picks the driver by the target's runtime type. For a target
 * with no driver, it builds a message from DriverRegistry that tells a known but unimplemented
 * protocol apart from an unknown one. ModbusAddress.Parse normalises the text, tries each accepted
 * notation in a fixed order and converts it to a zero-based table offset, then Costruisci checks
 * bit, type and range together. OpcUaNodeId.Parse validates NodeId strings per identifier kind and
 * settles the namespace, and both records' ToString write the address back in one canonical form.
 */
#nullable enable
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Drivers
{
    /// <summary>
    /// Thrown by Apri when the target's type matches none of its cases; the text comes from
    /// NonImplementato.
    /// </summary>
    public sealed class DriverNonImplementatoException : global::System.Exception
    {
        public DriverNonImplementatoException(string message) : base(message) { }
    }

    public static class FabbricaDriver
    {
        /// <summary>
        /// Cases are tried in order on the concrete target type. An OPC UA target with a null
        /// postazione fails with InvalidOperationException, because the ?? throw runs before the
        /// driver is constructed. The other drivers never receive postazione: Modbus and
        /// EtherNet/IP get null as their last argument instead.
        /// </summary>
        public static global::Zalvoro.V2.Drivers.IPlcReader Apri(global::Zalvoro.V2.Drivers.IPlcTarget bersaglio, global::Zalvoro.V2.Drivers.IClockLike orologio, global::Zalvoro.V2.Drivers.PostazioneOpcUa? postazione = null)
        {
            return bersaglio switch
            {
                S7Target s7 => new S7Driver(s7, orologio),
                ModbusTarget modbus => new ModbusDriver(modbus, orologio, null),
                OpcUaTarget opcUa => new OpcUaDriver(opcUa, orologio,
                    postazione ?? throw new global::System.InvalidOperationException("Il driver OPC UA per " + opcUa.EndpointUrl + " vuole la postazione (cartella dei certificati e credenziali), che qui non è stata data: certificati e password non stanno nel pacchetto."),
                    null),
                EtherNetIpTarget etherNetIp => new EtherNetIpDriver(etherNetIp, orologio, null),
                _ => throw new DriverNonImplementatoException(NonImplementato(bersaglio.Protocol)),
            };
        }

        /// <summary>Come <see cref="Apri"/>, per chi comanda anche: ogni driver aperto qui è un controllore.</summary>
        public static global::Zalvoro.V2.Drivers.IPlcController ApriControllore(global::Zalvoro.V2.Drivers.IPlcTarget bersaglio, global::Zalvoro.V2.Drivers.IClockLike orologio, global::Zalvoro.V2.Drivers.PostazioneOpcUa? postazione = null)
            => (global::Zalvoro.V2.Drivers.IPlcController)Apri(bersaglio, orologio, postazione);

        /// <summary>
        /// A registry hit is reported as specified but not implemented, followed by every protocol
        /// listed in DriverRegistry.Implementati. A miss is reported as an unknown protocol, with
        /// the caller's text quoted exactly as given.
        /// </summary>
        public static string NonImplementato(string protocollo)
        {
            DriverDescriptor? descrittore = DriverRegistry.Find(protocollo);
            if (descrittore != null)
            {
                return $"Il protocollo {descrittore.Protocol} è specificato (bersaglio e indirizzi) ma il suo driver non è ancora "
                    + $"implementato in questa versione: nessuna lettura e nessuna scrittura. Implementati: {string.Join(", ", DriverRegistry.Implementati.Select(x => x.Protocol))}.";
            }
            return "«" + protocollo + "» non è un protocollo conosciuto: non c'è un driver che ci parli.";
        }
    }

    /// <summary>
    /// Holds a zero-based offset in one of the four Modbus tables, an optional register bit, the
    /// declared type and the text as written. Build it through Parse so that Costruisci's bit, type
    /// and range rules hold; the positional constructor checks nothing.
    /// </summary>
    public sealed record ModbusAddress(global::Zalvoro.V2.Drivers.AreaModbus Area, int Offset, int? Bit, global::Zalvoro.V2.Drivers.PlcDataType DataType, string Original) : global::System.IEquatable<global::Zalvoro.V2.Drivers.ModbusAddress>
    {
        /// <summary>
        /// The leading digit selects the table, followed by four or five digits, so 40001 and
        /// 400001 both match; an optional .n selects a bit.
        /// </summary>
        private static readonly Regex Modicon = new Regex("^([0134])([0-9]{4,5})(?:\\.([0-9]+))?$", RegexOptions.Compiled);
        private static readonly Regex Corta = new Regex("^(HR|IR|DI|C)([0-9]+)(?:\\.([0-9]+))?$", RegexOptions.Compiled);
        /// <summary>
        /// The percent forms are zero-based. SchneiderDoppia exists only to reject the double-word
        /// and float forms with their own message.
        /// </summary>
        private static readonly Regex SchneiderParola = new Regex("^%MW([0-9]+)(?:\\.([0-9]+))?$", RegexOptions.Compiled);
        private static readonly Regex SchneiderBit = new Regex("^%M([0-9]+)$", RegexOptions.Compiled);
        private static readonly Regex SchneiderDoppia = new Regex("^%M[DF][0-9]+$", RegexOptions.Compiled);

        /// <summary>
        /// Number of consecutive registers an access spans. It is one for a coil, a discrete input
        /// or a register bit, otherwise the type's width: Real at 40001 spans offsets 0 and 1. The
        /// ?? 1 only matters for records built without Parse, since Costruisci rejects widthless
        /// register types.
        /// </summary>
        public int Registri =>
            Area is AreaModbus.Coil or AreaModbus.IngressoDiscreto || Bit.HasValue
                ? 1
                : RegistriPer(DataType) ?? 1;

        public bool SoloLettura => Area is AreaModbus.IngressoDiscreto or AreaModbus.RegistroIngresso;

        /// <summary>
        /// Width in 16-bit registers. Null means the type cannot occupy whole registers (Bool,
        /// String and anything unlisted), which Costruisci turns into an error.
        /// </summary>
        public static int? RegistriPer(global::Zalvoro.V2.Drivers.PlcDataType t)
        {
            switch (t)
            {
                case PlcDataType.Int:
                case PlcDataType.Word:
                case PlcDataType.UInt:
                    return 1;
                case PlcDataType.DInt:
                case PlcDataType.DWord:
                case PlcDataType.Real:
                case PlcDataType.UDInt:
                    return 2;
                case PlcDataType.LInt:
                case PlcDataType.ULInt:
                case PlcDataType.LReal:
                    return 4;
                default:
                    return null;
            }
        }

        /// <summary>
        /// baseIndirizzi is the device's declared numbering base and is consulted only for the
        /// HR/IR/DI/C forms. The digit-prefixed and percent forms carry their own base.
        /// </summary>
        public static global::Zalvoro.V2.Drivers.ModbusAddress Parse(string address, global::Zalvoro.V2.Drivers.PlcDataType dataType, int? baseIndirizzi)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                throw new PlcAddressException("Indirizzo vuoto.");
            }
            // Upper-casing lets input such as hr10 or %mw5 match the upper-case patterns; Original
            // still keeps the text as passed.
            string testo = address.Trim().ToUpperInvariant();

            // Checked first so %MD and %MF get this specific message rather than the generic
            // percent rejection further down.
            if (SchneiderDoppia.IsMatch(testo))
            {
                throw new PlcAddressException("Indirizzo " + address + ": %MD e %MF non si accettano su Modbus, perché la loro numerazione cambia fra Control Expert (M340/M580) e Machine Expert (M2xx). Usa il primo %MW della coppia con il tipo DInt o Real, per esempio %MW100 con Real.");
            }

            Match parola = SchneiderParola.Match(testo);
            if (parola.Success)
            {
                // %MWn is holding offset n directly: %MW100 becomes offset 100, with an optional
                // bit group.
                return Costruisci(AreaModbus.RegistroHolding, Numero(parola.Groups[1].Value, address), parola.Groups[2], dataType, address);
            }

            Match bitSchneider = SchneiderBit.Match(testo);
            if (bitSchneider.Success)
            {
                return Costruisci(AreaModbus.Coil, Numero(bitSchneider.Groups[1].Value, address), null, dataType, address);
            }

            // Any other percent text stops here, so it never reaches the numeric patterns.
            if (testo.StartsWith('%'))
            {
                throw new PlcAddressException("Indirizzo " + address + ": delle variabili Schneider si accettano %MW<n> (registro holding n, da 0), %MW<n>.<bit> e %M<n> (coil n, da 0). Le altre non hanno un registro Modbus fisso.");
            }

            Match modicon = Modicon.Match(testo);
            if (modicon.Success)
            {
                string cifre = modicon.Groups[2].Value;
                int numero = Numero(cifre, address);
                // The short form tops out at 9999, and the long form at 65536, which becomes
                // offset 65535 after the minus one below. For example, 40001 gives offset 0,
                // 465536 gives offset 65535, and 40000 fails as number 0.
                int massimo = cifre.Length == 4 ? 9999 : 65536;
                if (numero < 1 || numero > massimo)
                {
                    throw new PlcAddressException($"Indirizzo {address}: nella forma Modicon il numero conta da 1 e arriva a {massimo}"
                        + (cifre.Length == 4 ? " (forma a 5 cifre; oltre, usa quella a 6: 4xxxxx)" : "")
                        + $", non {numero}.");
                }
                // The default arm is the digit 4, the only remaining character the pattern admits.
                AreaModbus area = modicon.Groups[1].Value[0] switch
                {
                    '0' => AreaModbus.Coil,
                    '1' => AreaModbus.IngressoDiscreto,
                    '3' => AreaModbus.RegistroIngresso,
                    _ => AreaModbus.RegistroHolding,
                };
                return Costruisci(area, numero - 1, modicon.Groups[3], dataType, address);
            }

            Match corta = Corta.Match(testo);
            if (corta.Success)
            {
                string prefisso = corta.Groups[1].Value;
                string cifre = corta.Groups[2].Value;
                // A missing or other base is refused because the offset would be ambiguous: HR10
                // is offset 10 with base 0 but offset 9 with base 1.
                if (baseIndirizzi is not (0 or 1))
                {
                    throw new PlcAddressException($"Indirizzo {address}: la forma {prefisso}<n> vuole la base dichiarata sul dispositivo (0 o 1). "
                        + $"Senza, {prefisso}{cifre} può essere lo scostamento {cifre} o quello prima, "
                        + "e sbagliare di uno legge il registro accanto. In alternativa usa la forma Modicon (40001 = primo registro holding).");
                }
                int numero = Numero(cifre, address);
                // Stops numbers below the base, such as HR0 with base 1, which would give offset
                // -1.
                if (numero < baseIndirizzi.Value)
                {
                    throw new PlcAddressException($"Indirizzo {address}: con la base {baseIndirizzi} il primo è {prefisso}{baseIndirizzi}.");
                }
                AreaModbus area = prefisso switch
                {
                    "C" => AreaModbus.Coil,
                    "DI" => AreaModbus.IngressoDiscreto,
                    "IR" => AreaModbus.RegistroIngresso,
                    _ => AreaModbus.RegistroHolding,
                };
                return Costruisci(area, numero - baseIndirizzi.Value, corta.Groups[3], dataType, address);
            }

            throw new PlcAddressException("Formato indirizzo Modbus non riconosciuto: «" + address + "». Ammessi: 40001 o 400001 (holding), 30001 (registro d'ingresso), 00001 (coil), 10001 (ingresso discreto), HR<n>/IR<n>/C<n>/DI<n> con la base dichiarata, %MW<n> e %M<n> di Schneider; un bit di registro con .<0..15>.");
        }

        /// <summary>
        /// The shared check for every notation. The offset arrives already zero-based, and the bit
        /// group is parsed here only if the pattern captured one.
        /// </summary>
        private static ModbusAddress Costruisci(AreaModbus area, int offset, Group? gruppoBit, PlcDataType t, string address)
        {
            int? bit = gruppoBit is { Success: true } ? (int?)Numero(gruppoBit.Value, address) : null;
            // Coils and discrete inputs are single bits, so they forbid .n and accept only Bool.
            // Registers accept Bool only through an explicit bit.
            bool registro = area is AreaModbus.RegistroIngresso or AreaModbus.RegistroHolding;

            if (!registro)
            {
                if (bit.HasValue)
                {
                    throw new PlcAddressException($"Indirizzo {address}: un coil o un ingresso discreto è già un bit, «.{bit}» non si usa.");
                }
                if (t != PlcDataType.Bool)
                {
                    throw new PlcAddressException($"Indirizzo {address} è un {(area == AreaModbus.Coil ? "coil" : "ingresso discreto")}, cioè un bit, "
                        + $"ma il tipo dichiarato è {t}. Ammesso: Bool.");
                }
            }
            else if (bit.HasValue)
            {
                // A register has 16 bits, so .16 and above are refused; the bit number is not
                // checked against the type's width.
                if (bit > 15)
                {
                    throw new PlcAddressException($"Indirizzo {address}: il bit di un registro va da 0 a 15, non {bit}.");
                }
                if (t != PlcDataType.Bool)
                {
                    throw new PlcAddressException($"Indirizzo {address} indica un bit del registro, ma il tipo dichiarato è {t}. Ammesso: Bool.");
                }
            }
            else
            {
                // A whole register needs a type with a known width. Bool is pointed to the .n or
                // coil forms, while String and the rest are refused.
                if (t == PlcDataType.Bool)
                {
                    throw new PlcAddressException($"Indirizzo {address} è un registro da 16 bit e il tipo è Bool: indica quale bit, per esempio {address}.0, "
                        + "oppure usa un coil.");
                }
                if (!RegistriPer(t).HasValue)
                {
                    throw new PlcAddressException($"Indirizzo {address}: il tipo {t} non si legge da registri Modbus. Ammessi: Int, Word, UInt (1 registro), "
                        + "DInt, DWord, UDInt, Real (2), LInt, ULInt, LReal (4)"
                        + (t == PlcDataType.String ? ". Un testo su Modbus richiede la lunghezza, e non è ancora gestito." : "."));
                }
            }

            // RegistriPer cannot be null here because the branch above threw for that case. For
            // example, Real at HR65535 with base 0 needs 65535 + 2 - 1 = 65536, which exceeds
            // 65535 and fails.
            int registri = registro && !bit.HasValue ? RegistriPer(t)!.Value : 1;
            if (offset + registri - 1 > 65535)
            {
                throw new PlcAddressException($"Indirizzo {address}: {registri} registri da {offset} escono dalla tabella (ultimo scostamento 65535).");
            }
            return new ModbusAddress(area, offset, bit, t, address);
        }

        private static int Numero(string testo, string address)
        {
            // NumberStyles.None accepts bare digits only. A digit string too long for int, such as
            // a huge HR number or bit, fails TryParse and is reported as out of range instead of
            // overflowing.
            if (!int.TryParse(testo, NumberStyles.None, CultureInfo.InvariantCulture, out int valore))
            {
                throw new PlcAddressException($"Indirizzo {address}: «{testo}» è fuori dall'intervallo ammesso.");
            }
            return valore;
        }

        /// <summary>
        /// Writes the six-character digit-prefixed form with a one-based number, so holding offset
        /// 0 prints 400001 and offset 65535 prints 465536. This reparses to the same area and
        /// offset, but an HR or %MW spelling is not kept.
        /// </summary>
        public override string ToString()
        {
            char prefisso = Area switch
            {
                AreaModbus.Coil => '0',
                AreaModbus.IngressoDiscreto => '1',
                AreaModbus.RegistroIngresso => '3',
                _ => '4',
            };
            string bit = Bit is int b ? $".{b}" : "";
            return $"{prefisso}{Offset + 1:D5}" + bit;
        }
    }

    /// <summary>
    /// IndiceSpazio and UriSpazio are alternatives: Parse sets exactly one of them. Genere is one
    /// of i, s, g or b, and Identificatore is stored as captured.
    /// </summary>
    public sealed record OpcUaNodeId(int? IndiceSpazio, string? UriSpazio, char Genere, string Identificatore, global::Zalvoro.V2.Drivers.PlcDataType DataType, string Original) : global::System.IEquatable<global::Zalvoro.V2.Drivers.OpcUaNodeId>
    {
        /// <summary>
        /// An optional ns=&lt;digits&gt; or nsu=&lt;text without ;&gt; prefix ending in ;, then i,
        /// s, g or b, an equals sign, and the rest. Singleline lets the rest span line breaks.
        /// Matching is case-sensitive, so NS= or S= fail.
        /// </summary>
        private static readonly Regex Forma = new Regex("^(?:(?:ns=([0-9]+)|nsu=([^;]+));)?([isgb])=(.+)$", RegexOptions.Compiled | RegexOptions.Singleline);

        public static global::Zalvoro.V2.Drivers.OpcUaNodeId Parse(string address, global::Zalvoro.V2.Drivers.PlcDataType dataType)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                throw new PlcAddressException("NodeId vuoto.");
            }
            // Only the ends of the whole string are trimmed; inner spaces, including those in a
            // string identifier, are kept.
            Match forma = Forma.Match(address.Trim());
            if (!forma.Success)
            {
                throw new PlcAddressException("«" + address + "» non è un NodeId OPC UA. Forme ammesse: ns=<n>;s=<testo>, ns=<n>;i=<numero>, ns=<n>;g=<guid>, ns=<n>;b=<base64>, oppure nsu=<uri>;… al posto di ns=<n>. Esempio: ns=4;s=|var|PLC.Application.GVL.Marcia.");
            }

            int? indice = null;
            if (forma.Groups[1].Success)
            {
                // TryParse fails for digit strings beyond int, and larger values are refused, so
                // accepted indices run from 0 to 65535.
                if (!int.TryParse(forma.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int valore) || valore > 65535)
                {
                    throw new PlcAddressException("NodeId " + address + ": l'indice dello spazio dei nomi va da 0 a 65535.");
                }
                indice = valore;
            }

            // The pattern guarantees at least one character after nsu=, but it may be only spaces;
            // trimming turns that into the empty-URI error.
            string? uri = forma.Groups[2].Success ? forma.Groups[2].Value.Trim() : null;
            if (uri != null && uri.Length == 0)
            {
                throw new PlcAddressException("NodeId " + address + ": l'URI dello spazio dei nomi è vuoto.");
            }

            char genere = forma.Groups[3].Value[0];
            string identificatore = forma.Groups[4].Value;
            switch (genere)
            {
                case 'i':
                    // Digits only, within uint: i=4294967296 and i=-1 both fail.
                    if (!uint.TryParse(identificatore, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                    {
                        throw new PlcAddressException("NodeId " + address + ": dopo «i=» serve un numero intero da 0 a 4294967295.");
                    }
                    break;
                case 'g':
                    if (!global::System.Guid.TryParse(identificatore, out _))
                    {
                        throw new PlcAddressException("NodeId " + address + ": dopo «g=» serve un GUID.");
                    }
                    break;
                case 'b':
                    try
                    {
                        // FromBase64String throws FormatException for malformed text. An empty
                        // decoded value is sent into the same catch by throwing FormatException,
                        // so both cases give one message.
                        if (global::System.Convert.FromBase64String(identificatore).Length == 0)
                        {
                            throw new global::System.FormatException();
                        }
                    }
                    catch (global::System.FormatException)
                    {
                        throw new PlcAddressException("NodeId " + address + ": dopo «b=» serve un valore base64 non vuoto.");
                    }
                    break;
                case 's':
                    // Whitespace-only text is refused, but a valid identifier is stored untrimmed.
                    if (identificatore.Trim().Length == 0)
                    {
                        throw new PlcAddressException("NodeId " + address + ": dopo «s=» serve un identificatore non vuoto.");
                    }
                    break;
            }

            // Without ns= or nsu=, the node goes to namespace 0. With nsu=, the index stays null
            // and the URI names the namespace.
            int? indiceFinale = indice ?? (uri != null ? null : 0);
            return new OpcUaNodeId(indiceFinale, uri, genere, identificatore, dataType, address);
        }

        public override string ToString()
        {
            // Index 0 prints no prefix, so ns=0;i=85 and i=85 both print as i=85. A URI is written
            // back in its trimmed form.
            string spazio = UriSpazio != null
                ? "nsu=" + UriSpazio + ";"
                : (IndiceSpazio > 0 ? $"ns={IndiceSpazio};" : "");
            return spazio + $"{Genere}={Identificatore}";
        }
    }
}
