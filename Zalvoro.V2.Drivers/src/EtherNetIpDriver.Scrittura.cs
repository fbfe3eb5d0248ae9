/*
 * Encodes a value into the bytes of a Logix tag and writes it through a handle that an earlier
 * read left open, refusing any value that does not match the type and size the controller
 * declared. The write path checks the address and refuses bits inside integers. Under the gate it
 * then finds the open handle by its tag text, whose type bytes and width come from the last
 * completed read. Codifica checks the value against these, with Booleano, Intero and Reale
 * converting and range-checking it. The buffer is then loaded and written with one poll loop
 * bounded by the response limit. Every failure throws, and its esitoIgnoto flag says whether the
 * write may have reached the controller.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using libplctag.NativeImport;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// EtherNet/IP (CIP) verso un PLC Rockwell: ControlLogix, CompactLogix, Compact GuardLogix, Micro800.
/// </summary>
/// <remarks>
/// Il protocollo lo parla libplctag: si apre il tag per attributi ed è la libreria a gestire la sessione.
/// I canali aperti si tengono e si riusano, e le letture sono a finestra (<see cref="MassimoInVolo"/>).
/// </remarks>
public sealed partial class EtherNetIpDriver : IPlcReader, IDisposable, IPlcWriter, IPlcLetturaRaggruppata
{
    /// <summary>
    /// Quante richieste sono di scrittura.
    /// </summary>
    public long ScrittureInviate { get; private set; }
    #region Decodifica e codifica, per tipo del PLC e non del tag
    /// <summary>
    /// I byte di un valore da scrivere, verificati contro il tipo del PLC.
    /// </summary>
    /// <param name="tipoCip">Il tipo che il PLC ha dichiarato nell'ultima lettura.</param>
    /// <param name="dimensione">La larghezza del tag dall'ultima lettura.</param>
    /// <exception cref="EtherNetIpDriverException"/>
    public static byte[] Codifica(string indirizzo, PlcDataType tipo, ReadOnlySpan<byte> tipoCip, int dimensione, object? valore)
    {
        // Confronta runs with no bit: it refuses an empty type span, so tipoCip[0] below is safe,
        // and it refuses a code that does not match the project type.
        Confronta(indirizzo, tipo, null, tipoCip);

        // Si scrive solo la STRING standard di Logix: lunghezza di quattro byte, poi i caratteri.
        if (tipo == PlcDataType.String)
        {
            // Confronta has already accepted D0, DA or the Logix STRING structure; only the
            // structure passes here, so CIP and short strings are refused.
            if (tipoCip[0] != TipoCip.Struttura)
                throw new EtherNetIpDriverException($"{indirizzo}: scrivere una {TipoCip.Descrivi(tipoCip)} non è gestito: la lunghezza del telegramma cambia con il testo, e come la tratta il PLC non è stato provato. Si scrive la STRING standard di Logix.", esitoIgnoto: false);

            // Only an actual string is accepted; a number or null is not turned into text.
            var testo = valore as string;
            if (testo is null)
                throw new EtherNetIpDriverException($"{indirizzo}: per una String serve un testo, non «{valore}».", esitoIgnoto: false);

            // LEN takes four bytes, so the capacity is the tag size less four, capped at 82: size
            // 88 gives 82, size 10 gives 6, and size 3 gives -1 and is refused.
            var capacita = Math.Min(CapacitaStringLogix, dimensione - 4);
            if (capacita < 0)
                throw new EtherNetIpDriverException($"{indirizzo}: il tag è di {dimensione} byte, troppo pochi per una STRING.", esitoIgnoto: false);

            if (testo.Length > capacita)
                throw new EtherNetIpDriverException($"{indirizzo}: il testo è di {testo.Length} caratteri, la STRING ne tiene {capacita}. Non si tronca.", esitoIgnoto: false);

            // Latin-1 holds one byte per character only up to 0xFF, so a text with any higher
            // character is refused before encoding.
            if (testo.Any(c => c > 0xFF))
                throw new EtherNetIpDriverException($"{indirizzo}: il testo ha caratteri che una STRING Logix non rappresenta (un byte per carattere).", esitoIgnoto: false);

            // The buffer keeps the tag's full size and starts zeroed, so bytes past the text are
            // cleared: writing "AB" to an 88-byte tag gives LEN 2, then 0x41 0x42, then zeros.
            var s = new byte[dimensione];
            BinaryPrimitives.WriteInt32LittleEndian(s, testo.Length);
            Encoding.Latin1.GetBytes(testo.AsSpan(), s.AsSpan(4));
            return s;
        }

        // Confronta let through only the code Di gives for the project type, and every such code
        // has a width in Larghezza.
        var a = TipoCip.Larghezza(tipoCip[0])!.Value;

        // The tag must be exactly one value wide: a DInt needs 4 bytes, and a tag read with any
        // other size is refused.
        if (dimensione != a)
            throw new EtherNetIpDriverException($"{indirizzo}: il tag letto è di {dimensione} byte e un {TipoCip.Descrivi(tipoCip)} ne occupa {a}: non si scrive.", esitoIgnoto: false);

        var b = new byte[a];
        switch (tipo)
        {
            case PlcDataType.Bool:
                // Booleano yields only true or false, written here as 1 or 0, unlike the
                // six-parameter Codifica, which writes true as 0xFF.
                b[0] = Booleano(valore, indirizzo) ? (byte)1 : (byte)0;
                break;
            case PlcDataType.SInt:
                // The sbyte conversion range-checks the value from -128 to 127 before it is stored
                // as one byte.
                b[0] = (byte)Intero(valore, indirizzo, tipo, d => (sbyte)d);
                break;
            case PlcDataType.Byte:
                // PlcDataType.Byte is the unsigned one-byte type, 0 to 255, matching the USINT
                // code.
                b[0] = Intero(valore, indirizzo, tipo, d => (byte)d);
                break;
            case PlcDataType.Int:
                BinaryPrimitives.WriteInt16LittleEndian(b, Intero(valore, indirizzo, tipo, d => (short)d));
                break;
            case PlcDataType.UInt:
                BinaryPrimitives.WriteUInt16LittleEndian(b, Intero(valore, indirizzo, tipo, d => (ushort)d));
                break;
            case PlcDataType.DInt:
                BinaryPrimitives.WriteInt32LittleEndian(b, Intero(valore, indirizzo, tipo, d => (int)d));
                break;
            case PlcDataType.UDInt:
                BinaryPrimitives.WriteUInt32LittleEndian(b, Intero(valore, indirizzo, tipo, d => (uint)d));
                break;
            case PlcDataType.LInt:
                BinaryPrimitives.WriteInt64LittleEndian(b, Intero(valore, indirizzo, tipo, d => (long)d));
                break;
            case PlcDataType.ULInt:
                BinaryPrimitives.WriteUInt64LittleEndian(b, Intero(valore, indirizzo, tipo, d => (ulong)d));
                break;
            case PlcDataType.Real:
                // Il REAL è single: un numero fuori campo diventerebbe infinito in silenzio.
                var vReale = Reale(valore, indirizzo, tipo);
                // A double beyond float's range, such as 1e39, is refused; a value that is only
                // too precise is rounded by the cast.
                if (Math.Abs(vReale) > float.MaxValue)
                    throw new EtherNetIpDriverException($"Valore «{valore}» fuori dal campo di un Real per {indirizzo}.", esitoIgnoto: false);
                BinaryPrimitives.WriteSingleLittleEndian(b, (float)vReale);
                break;
            case PlcDataType.LReal:
                BinaryPrimitives.WriteDoubleLittleEndian(b, Reale(valore, indirizzo, tipo));
                break;
            default:
                throw new EtherNetIpDriverException($"{indirizzo}: tipo {tipo} non gestito su EtherNet/IP.", esitoIgnoto: false);
        }
        return b;
    }

    /// <summary>Booleano, numero intero 0/1 o testo.</summary>
    private static bool Booleano(object? valore, string indirizzo)
    {
        // Accepts a bool, an integer of any width equal to 0 or 1, or a text; a float, double,
        // decimal, null or any other value reaches default and throws.
        switch (valore)
        {
            case bool b:
                return b;
            // I soli numeri validi sono 0 e 1. Un 2 è un errore, non una scrittura ambigua
            case sbyte or byte or short or ushort or int or uint or long or ulong
                when Convert.ToDecimal(valore, CultureInfo.InvariantCulture) is 0m or 1m:
                return Convert.ToDecimal(valore, CultureInfo.InvariantCulture) == 1m;
            // Text is trimmed and lower-cased first, so " TRUE " and "Vero" both give true.
            case string t when t.Trim().ToLowerInvariant() is "true" or "1" or "vero":
                return true;
            case string t when t.Trim().ToLowerInvariant() is "false" or "0" or "falso":
                return false;
            default:
                throw new EtherNetIpDriverException($"Valore «{valore}» non è un Bool per {indirizzo}: ammessi true/false o 1/0.", esitoIgnoto: false);
        }
    }

    // Un intero si accetta solo se è davvero intero e sta nel campo del tipo: nessun arrotondamento.
    private static T Intero<T>(object? valore, string indirizzo, PlcDataType tipo, Func<decimal, T> converti)
    {
        // A bool is refused first, since Convert.ToDecimal would otherwise turn true into 1 and
        // write it as a number.
        if (valore is bool)
            throw new EtherNetIpDriverException($"Valore «{valore}» è un Bool, non un {tipo}, per {indirizzo}.", esitoIgnoto: false);

        decimal d;
        try
        {
            // Text uses the invariant Number style, which allows a sign, a decimal point and
            // thousands commas: "1,000" gives 1000 and "12.0" gives 12.
            d = valore is string t
                ? decimal.Parse(t.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture)
                : Convert.ToDecimal(valore, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            // Conversion failures become the driver's exception with esitoIgnoto false, since
            // nothing has been sent yet.
            throw new EtherNetIpDriverException($"Valore «{valore}» non convertibile in {tipo} per {indirizzo}: {e.Message}", esitoIgnoto: false);
        }

        // A fractional value such as 12.5 is refused here, before any range check.
        if (decimal.Truncate(d) != d)
            throw new EtherNetIpDriverException($"Valore «{valore}» non è intero: {tipo} per {indirizzo} non si arrotonda da solo.", esitoIgnoto: false);

        try
        {
            // The explicit decimal conversion throws OverflowException outside the target range,
            // so 300 for a SInt or -1 for a UDInt ends in the catch below.
            return converti(d);
        }
        catch (OverflowException)
        {
            throw new EtherNetIpDriverException($"Valore «{valore}» fuori dal campo di un {tipo} per {indirizzo}.", esitoIgnoto: false);
        }
    }

    /// <summary>Le stesse verifiche del numero intero, per un numero reale finito.</summary>
    private static double Reale(object? valore, string indirizzo, PlcDataType tipo)
    {
        if (valore is bool)
            throw new EtherNetIpDriverException($"Valore «{valore}» è un Bool, non un {tipo}, per {indirizzo}.", esitoIgnoto: false);

        double d;
        try
        {
            // Text uses the invariant Float style: the decimal separator is a point, an exponent
            // is allowed, and thousands commas are not.
            d = valore is string t
                ? double.Parse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)
                : Convert.ToDouble(valore, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new EtherNetIpDriverException($"Valore «{valore}» non convertibile in {tipo} per {indirizzo}: {e.Message}", esitoIgnoto: false);
        }

        // NaN and infinity are refused, whether parsed from text or passed as a double.
        if (!double.IsFinite(d))
            throw new EtherNetIpDriverException($"Valore «{valore}» non è un numero finito: non si scrive in {indirizzo}.", esitoIgnoto: false);

        return d;
    }

    #endregion

    /// <summary>
    /// Perché la scrittura di un bit dentro un intero si rifiuta.
    /// </summary>
    public static string PercheNonSiScriveUnBit(string address) =>
        $"{address} è un bit dentro un intero: libplctag lo scriverebbe con il servizio CIP Read-Modify-Write, che il simulatore delle prove non ha, e su un PLC vero non è stato provato. Non si scrive: per un comando usa un tag BOOL.";
    /// <summary>
    /// Returns true only when the controller confirms the write; every other outcome throws, and
    /// esitoIgnoto is true only when the request may have reached the controller without a known
    /// result.
    /// </summary>
    async Task<bool> IPlcWriter.WriteAsync(string address, PlcDataType dataType, object? value, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var errore = Analizza(address, dataType, out var tag);
        if (errore is not null)
            throw new EtherNetIpDriverException(errore, esitoIgnoto: false);

        // A bit address is refused before any connection check: this path writes whole tags only.
        if (tag!.Bit is not null)
            throw new EtherNetIpDriverException(PercheNonSiScriveUnBit(address), esitoIgnoto: false);

        // A target that cannot be passed to libplctag, or a missing native library, stops the
        // write before it waits on the gate.
        var barare = _nonApribile ?? NativaPlcTag.Problema;
        if (barare is not null)
            throw new EtherNetIpDriverException($"EtherNet/IP verso {Endpoint}: {barare} La scrittura non parte.", esitoIgnoto: false);

        if (!_collegato)
            throw new EtherNetIpDriverException($"Non collegato a {Endpoint}: la scrittura non parte.", esitoIgnoto: false);

        await _gate.WaitAsync(ct);
        try
        {
            // Disposal and the connected flag are checked again inside the gate, because Dispose,
            // Disconnect or a failed read cycle may have changed them while this call waited.
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (!_collegato)
                throw new EtherNetIpDriverException($"Non collegato a {Endpoint}: la scrittura non parte.", esitoIgnoto: false);

            // Si scrive sul canale già aperto da una lettura, che ha fissato il tipo dichiarato dal PLC.
            Aperto? ta;
            // The handle is looked up under the dictionary's own lock, keyed by the tag text as
            // the read cycle registered it; this path never opens a tag.
            lock (_aperti)
                _aperti.TryGetValue(tag.ToString(), out ta);

            var cip = ta?.TipoCip;
            // TipoCip and Dimensione are set by Completa after a successful read, so a tag that
            // was opened but never read successfully is refused as well.
            if (cip is null)
                throw new EtherNetIpDriverException(
                    $"{address} non è ancora stato letto da questo collegamento: il tipo che il PLC dichiara non è verificato, e senza non si sa che cosa si scriverebbe. La scrittura non parte.", esitoIgnoto: false);

            // An exception from Codifica leaves through finally with the handle still registered,
            // since nothing was sent.
            var bytes = Codifica(address, dataType, cip, ta!.Dimensione, value);

            var dim = plctag.plc_tag_set_raw_bytes(ta.Handle, 0, bytes, bytes.Length);
            // A non-zero status from loading the buffer destroys the handle, so the next read
            // reopens the tag; nothing was sent, so the outcome is known.
            if (dim is not 0)
            {
                Dimentica(ta);
                throw new EtherNetIpDriverException($"Scrittura di {address} non partita: preparazione del buffer fallita ({Nome(dim)}).", esitoIgnoto: false);
            }

            // Both counters grow before the request starts, so a write that later fails is still
            // counted.
            RichiesteInviate++;
            ScrittureInviate++;
            // Timeout 0 starts the write and returns at once; the deadline is measured from this
            // point.
            var stato = plctag.plc_tag_write(ta.Handle, 0);
            var scadenza = Environment.TickCount64 + (long)_tempi.Risposta.TotalMilliseconds;

            while (stato == InCorso)
            {
                // On timeout or cancellation the request is aborted and the handle destroyed, so a
                // later read reopens the tag; the write is never resent, because the controller
                // may already have applied it.
                if (Environment.TickCount64 >= scadenza || ct.IsCancellationRequested)
                {
                    // L'esito resta ignoto: si interrompe e si chiude il canale, senza ripetere.
                    plctag.plc_tag_abort(ta.Handle);
                    Dimentica(ta);
                    // The caller's cancellation surfaces as OperationCanceledException rather than
                    // as the driver's exception.
                    if (ct.IsCancellationRequested)
                        throw new OperationCanceledException($"Scrittura di {address} annullata mentre era in corso: esito ignoto, non è stata ripetuta.", ct);

                    throw new EtherNetIpDriverException($"Scrittura di {address}, esito ignoto: nessuna risposta da {Endpoint} entro {_tempi.Risposta.TotalMilliseconds:0} ms. Non è stata ripetuta: verifica sull'impianto.", esitoIgnoto: true);
                }
                // The delay ignores the token, so cancellation is handled only by the check at the
                // top of the loop, which aborts the request first.
                await Task.Delay(1, CancellationToken.None);
                stato = plctag.plc_tag_status(ta.Handle);
            }

            // Only an OK final status confirms the write; no readback follows on this path.
            if (stato == Ok)
                return true;

            // Any other final status destroys the handle; a status that RispostaDelPlc counts as
            // an answer, such as NOT_FOUND, is a known refusal, and any other status leaves the
            // result unknown.
            Dimentica(ta);
            if (RispostaDelPlc(stato))
                throw new EtherNetIpDriverException($"Il PLC ha rifiutato la scrittura di {address}: {Spiega(stato, tag.ToString())}. Non è stata ripetuta.", esitoIgnoto: false);

            throw new EtherNetIpDriverException($"Scrittura di {address}, esito ignoto: {Spiega(stato, tag.ToString())}. Non è stata ripetuta: verifica sull'impianto.", esitoIgnoto: true);
        }
        finally
        {
            // Released in finally, so every exception above, cancellation included, frees the
            // gate.
            _gate.Release();
        }
    }
    #region Il collegamento aperto su un PLC

    /// <summary>
    /// One open libplctag tag: the text it was created under, which is also its key in _aperti, and
    /// its native handle.
    /// </summary>
    private sealed class Aperto(string nome, int handle)
    {
        public string Nome { get; } = nome;
        /// <summary>
        /// The value returned by plc_tag_create; Dimentica and ChiudiTutti destroy it in the
        /// library.
        /// </summary>
        public int Handle { get; } = handle;

        /// <summary>
        /// Il tipo che il PLC ha dichiarato, dall'ultima lettura conclusa. Finché manca non si può scrivere.
        /// </summary>
        public byte[]? TipoCip { get; set; }

        /// <summary>La larghezza del tag, dall'ultima lettura conclusa.</summary>
        public int Dimensione { get; set; }
    }
    #endregion
}
