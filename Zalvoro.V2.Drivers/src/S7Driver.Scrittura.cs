/*
 * Writes one value through the explicit IPlcWriter path, which reports every library failure by
 * throwing S7DriverException instead of returning an outcome. Under the gate a Bool is read,
 * changed and written back: LeggiByte fills the buffer, Codifica sets the bit, and ScriviByte
 * sends the bytes. Every other type is encoded at offset 0 and written directly.
 */
using Sharp7;

namespace Zalvoro.V2.Drivers;

public sealed partial class S7Driver : IPlcReader, IPlcWriter
{
    async Task<bool> IPlcWriter.WriteAsync(string address, PlcDataType dataType, object value, CancellationToken ct)
    {
        var indirizzo = PlcAddress.Parse(address, dataType);
        // The connection is checked before the gate, without AssicuraCollegamentoSottoCancello, so
        // a dropped session fails at once instead of being reopened.
        if (!_client.Connected)
            throw new S7DriverException($"Non collegato a {Endpoint}: la scrittura non parte.");

        // The gate is taken before the try, so a cancelled wait never reaches the Release in
        // finally.
        await _gate.WaitAsync(ct);
        try
        {
            // The data always starts at offset 0 of this buffer, and the address's own offset is
            // used only on the controller side.
            var buffer = new byte[indirizzo.ByteCount];

            if (indirizzo.DataType == PlcDataType.Bool)
            {
                // Scrivere un bit non può modificare il byte intero senza rileggerlo:
                // i bit vicini sono di chi controlla il processo, e cambiarli è un
                // fatto, non un effetto collaterale da tacere.
                var lettura = await Task.Run(() => LeggiByte(indirizzo, buffer), ct);
                if (lettura != 0)
                    throw new S7DriverException($"Lettura del byte contenente {address} non riuscita prima della scrittura: {_client.ErrorText(lettura)}. Scrivere il bit senza leggere il byte cambierebbe anche i bit vicini.");
            }

            // For a Bool only the target bit changes in the bytes just read, while other types
            // overwrite the whole buffer.
            Codifica(buffer, 0, indirizzo, value);
            var codice = await Task.Run(() => ScriviByte(indirizzo, buffer), ct);
            if (codice != 0)
                throw new S7DriverException($"Scrittura di {address} non riuscita: {_client.ErrorText(codice)} (codice {codice}).");
            // This line is reached only when the library returned 0, because every failure above
            // throws.
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private int ScriviByte(PlcAddress a, byte[] buffer)
    {
        // Writes share this counter with LeggiByte, so it counts telegrams in both directions.
        TelegrammiInviati++;
        return a.Area switch
        {
            PlcArea.DataBlock => _client.DBWrite(a.DbNumber, a.ByteOffset, a.ByteCount, buffer),
            PlcArea.Memory => _client.MBWrite(a.ByteOffset, a.ByteCount, buffer),
            PlcArea.Input => _client.EBWrite(a.ByteOffset, a.ByteCount, buffer),
            PlcArea.Output => _client.ABWrite(a.ByteOffset, a.ByteCount, buffer),
            _ => throw new S7DriverException($"Area non gestita: {a.Area}")
        };
    }

    /// <summary>
    /// Convert accepts any convertible input. For example, the string "12" becomes an Int, while
    /// 70000 for an Int raises OverflowException.
    /// </summary>
    private static void Codifica(byte[] b, int offset, PlcAddress a, object value)
    {
        try
        {
            switch (a.DataType)
            {
                case PlcDataType.Bool:
                    S7.SetBitAt(b, offset, a.BitOffset, Convert.ToBoolean(value));
                    break;
                case PlcDataType.Byte:
                    b[offset] = Convert.ToByte(value);
                    break;
                case PlcDataType.Int:
                    S7.SetIntAt(b, offset, Convert.ToInt16(value));
                    break;
                case PlcDataType.Word:
                    S7.SetWordAt(b, offset, Convert.ToUInt16(value));
                    break;
                case PlcDataType.DInt:
                    S7.SetDIntAt(b, offset, Convert.ToInt32(value));
                    break;
                case PlcDataType.DWord:
                    S7.SetDWordAt(b, offset, Convert.ToUInt32(value));
                    break;
                case PlcDataType.Real:
                    S7.SetRealAt(b, offset, Convert.ToSingle(value));
                    break;
                default:
                    // An unknown type is thrown as it is, because the catch filter below does not
                    // match S7DriverException.
                    throw new S7DriverException($"Tipo non gestito: {a.DataType}");
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            // Conversion failures are rewrapped with the raw value and the address's Original
            // text.
            throw new S7DriverException($"Valore «{value}» non convertibile in {a.DataType} per {a.Original}: {e.Message}");
        }
    }
}
