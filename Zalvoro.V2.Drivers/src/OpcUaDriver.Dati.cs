using System.Collections.Concurrent;
using System.Globalization;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Drivers;

// La lettura e la scrittura dei nodi, e la tabella fra i tipi OPC UA e quelli di
// Quaravia. Le stesse regole degli altri driver: ogni indirizzo accettato va a buon
// fine, un numero di un altro tipo non si converte in silenzio, e una scrittura che
// potrebbe essere arrivata senza risposta non si ripete.
public sealed partial class OpcUaDriver
{
    /// <summary>Il tipo OPC UA per un tipo del tag; null se non ne ha uno.</summary>
    public static BuiltInType? TipoOpcUa(PlcDataType t) => t switch
    {
        PlcDataType.Bool => BuiltInType.Boolean,
        PlcDataType.Byte => BuiltInType.Byte,
        PlcDataType.SInt => BuiltInType.SByte,
        PlcDataType.Int => BuiltInType.Int16,
        PlcDataType.Word or PlcDataType.UInt => BuiltInType.UInt16,
        PlcDataType.DInt => BuiltInType.Int32,
        PlcDataType.DWord or PlcDataType.UDInt => BuiltInType.UInt32,
        PlcDataType.LInt => BuiltInType.Int64,
        PlcDataType.ULInt => BuiltInType.UInt64,
        PlcDataType.Real => BuiltInType.Float,
        PlcDataType.LReal => BuiltInType.Double,
        PlcDataType.String => BuiltInType.String,
        _ => null,
    };

    // ---------------------------------------------------------------- lettura

    public async Task<PlcSample> ReadAsync(string address, PlcDataType dataType,
        CancellationToken ct = default)
    {
        var campioni = await ReadManyAsync(new[] { (address, dataType) }, ct).ConfigureAwait(false);
        return campioni[0];
    }

    public async Task<IReadOnlyList<PlcSample>> ReadManyAsync(IReadOnlyList<(string Address, PlcDataType Type)> items,
        CancellationToken ct = default)
    {
        var risultati = new PlcSample[items.Count];
        var validi = new List<(int Pos, OpcUaNodeId Nodo)>();
        for (int i = 0; i < items.Count; i++)
        {
            try
            {
                _ = (TipoOpcUa(items[i].Type)
                     ?? throw new PlcAddressException($"Il tipo {items[i].Type} non è gestito dal driver OPC UA."));
                validi.Add((i, OpcUaNodeId.Parse(items[i].Address, items[i].Type)));
            }
            catch (PlcAddressException ex)
            {
                risultati[i] = PlcSample.Bad(items[i].Address, items[i].Type, _clock.Now, ex.Message);
            }
        }

        if (validi.Count > 0)
        {
            var (sessione, motivo) = await SessionePerLeggereAsync(ct).ConfigureAwait(false);
            if (sessione is null)
            {
                foreach (var (pos, _) in validi)
                    risultati[pos] = PlcSample.Bad(items[pos].Address, items[pos].Type, _clock.Now,
                        $"non collegato a {Endpoint} ({motivo}): senza campione non si può affermare lo stato attuale");
            }
            else
            {
                // Il limite di nodi per Read che dichiara il server, o il predefinito.
                var limite = sessione.OperationLimits?.MaxNodesPerRead
                    is { } m and > 0 ? (int)Math.Min(m, int.MaxValue) : MassimoNodiPredefinito;
                foreach (var blocco in validi.Chunk(limite))
                {
                    ct.ThrowIfCancellationRequested();
                    await LeggiBloccoAsync(sessione, blocco, items, risultati, ct).ConfigureAwait(false);
                }
            }
        }

        // Un campione cattivo non lascia un istante di variazione che valga.
        var campioni = risultati.ToList();
        for (int i = 0; i < campioni.Count; i++)
        {
            if (campioni[i].Quality == SampleQuality.Bad)
                _variazioni.TryRemove(items[i].Address, out _);

        }
        return campioni;
    }

    private static PlcSample Cattivo((string Address, PlcDataType Type) item, DateTimeOffset at, string why)
        => PlcSample.Bad(item.Address, item.Type, at, why);

    private async Task LeggiBloccoAsync(ISession sessione,
        (int Pos, OpcUaNodeId Nodo)[] blocco, IReadOnlyList<(string Address, PlcDataType Type)> items,
        PlcSample[] risultati, CancellationToken ct)
    {
        var richiesta = new ReadValueIdCollection();
        var inviati = new List<int>();
        foreach (var (pos, nodo) in blocco)
        {
            var node = NodeIdDi(sessione, nodo, out var errore);
            if (node is null) { risultati[pos] = Cattivo(items[pos], _clock.Now, errore!); continue; }
            richiesta.Add(new ReadValueId { NodeId = node, AttributeId = Attributes.Value });
            inviati.Add(pos);
        }
        if (inviati.Count == 0) return;

        DataValueCollection? valori;
        try
        {
            Interlocked.Increment(ref _richiesteLettura);
            var risposta = await ChiamataAsync(t => sessione.ReadAsync(null, 0,
                TimestampsToReturn.Both, richiesta, t), ct).ConfigureAwait(false);
            valori = risposta.Results;
        }
        catch (OpcUaDriverException e)
        {
            // La richiesta non è riuscita: ogni nodo del blocco è cattivo, con il messaggio.
            foreach (var pos in inviati) risultati[pos] = Cattivo(items[pos], _clock.Now, e.Message);
            return;
        }
        var ora = _clock.Now;
        if (valori is null || valori.Count != inviati.Count)
        {
            foreach (var pos in inviati)
                risultati[pos] = Cattivo(items[pos], ora,
            $"risposta di {Endpoint} con {valori?.Count ?? 0} valori per {inviati.Count} nodi: non vale");
            return;
        }
        for (int i = 0; i < inviati.Count; i++)
            risultati[inviati[i]] = Campione(items[inviati[i]], valori[i], ora);
    }

    /// <summary>
    /// L'indirizzo dà l'<b>URI dello spazio dei nomi</b> o il suo indice: l'URI va tradotto
    /// nell'indice di questo server. Uno spazio che su questo server non esiste dà un errore
    /// per quel nodo.
    /// </summary>
    private static NodeId? NodeIdDi(ISession sessione, OpcUaNodeId nodo, out string? errore)
    {
        errore = null;
        ushort ns;
        if (nodo.UriSpazio is { } uri)
        {
            var i = sessione.NamespaceUris.GetIndex(uri);
            if (i < 0)
            {
                // Il server non ha lo spazio: si dice qui, per nodo, invece di un BadNodeIdUnknown.
                errore = $"NodeId {nodo.Original}: lo spazio dei nomi «{uri}» non esiste su questo server.";
                return null;
            }

            ns = (ushort)i;
        }
        else
        {
            ns = (ushort)nodo.IndiceSpazio.GetValueOrDefault();
        }
        return nodo.Genere switch
        {
            'g' => new NodeId(Guid.Parse(nodo.Identificatore), ns),
            'b' => new NodeId(Convert.FromBase64String(nodo.Identificatore), ns),
            'i' => new NodeId(uint.Parse(nodo.Identificatore, NumberStyles.None, CultureInfo.InvariantCulture), ns),
            _ => new NodeId(nodo.Identificatore, ns),
        };
    }

    /// <summary>Un <c>DataValue</c> in un campione, con le regole di qualità del lato.</summary>
    private PlcSample Campione((string Address, PlcDataType Type) item, DataValue dv, DateTimeOffset ora)
    {
        // L'istante di quando la sorgente ha cambiato il valore, quando il server lo
        // porta: quello misura un silenzio anche quando il server dà una qualità buona a ciò
        // che non misura. Senza (o con uno prima del 1990) si prende quello del server;
        // senza nemmeno quello, la variazione non si sa.
        if (!StatusCode.IsBad(dv.StatusCode)
            && (Istante(dv.SourceTimestamp) ?? Istante(dv.ServerTimestamp)) is { } cambio)
        {
            _variazioni[item.Address] = cambio;
        }
        else
            _variazioni.TryRemove(item.Address, out _);

        var status = dv.StatusCode;
        if (StatusCode.IsBad(status))
            return PlcSample.Bad(item.Address, item.Type, ora,
                $"il server dà la qualità {Nome(status)} per {item.Address}");

        var diverso = PercheNonDelTipo(dv.WrappedValue, item.Type);
        if (diverso is not null)
            return PlcSample.Bad(item.Address, item.Type, ora, $"{item.Address}: {diverso}");

        // Una qualità Uncertain NON è buona: il campione è incerto e il valore non si usa
        // come buono.
        if (StatusCode.IsUncertain(status))
            return PlcSample.Uncertain(item.Address, item.Type, ora,
                $"il server dà la qualità incerta {Nome(status)} per {item.Address}: il valore non si usa come buono");

        return PlcSample.Good(item.Address, item.Type, dv.Value, ora);
    }

    private static DateTimeOffset? Istante(DateTime t) => t != DateTime.MinValue && t.Year >= 1990
        ? new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Utc))
        : null;

    // Il tipo si controlla prima di usare il valore: nessuna conversione in silenzio.
    private static string? PercheNonDelTipo(Variant v, PlcDataType tipo)
    {
        var atteso = TipoOpcUa(tipo)!.Value;
        if (v.Value is null) return "il server non dà nessun valore (Null)";
        if (v.TypeInfo is { ValueRank: >= 0 } info)
            return $"il nodo è un array ({info.BuiltInType}[]), il tag è uno scalare {tipo}";

        var ricevuto = v.TypeInfo?.BuiltInType ?? BuiltInType.Null;
        return ricevuto == atteso ? null
            : $"il server dà un {ricevuto}, il tag è dichiarato {tipo} ({atteso}): correggi il tipo del tag. " +
              "Non si converte in silenzio: un numero di un altro tipo è un altro numero";
    }

    // ---------------------------------------------------------------- scrittura

    public async Task<bool> WriteAsync(string address, PlcDataType dataType, object? value,
        CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var nodo = OpcUaNodeId.Parse(address, dataType);
        _ = TipoOpcUa(dataType) ?? throw new OpcUaDriverException(
            $"Il tipo {dataType} non è gestito dal driver OPC UA: la scrittura non parte.");
        var numero = Converti(value, dataType, address);
        var variant = new Variant(numero);

        ISession? sessione;
        lock (_stato) sessione = _inRiconnessione ? null : _sessione;
        if (sessione is not { Connected: true })
            throw new OpcUaDriverException($"Non collegato a {Endpoint}: la scrittura non parte.");

        var node = NodeIdDi(sessione, nodo, out var errore)
                   ?? throw new OpcUaDriverException(errore! + " La scrittura non parte.");
        var richiesta = new WriteValueCollection
        {
            new()
            {
                NodeId = node,
                AttributeId = Attributes.Value,
                Value = new DataValue(variant),
            },
        };

        WriteResponse risposta;
        try
        {
            Interlocked.Increment(ref _richiesteScrittura);
            risposta = await ChiamataAsync(t => sessione.WriteAsync(null, richiesta, t), ct)
                .ConfigureAwait(false);
        }
        catch (OpcUaDriverException e)
        {
            // Mandata la richiesta, la risposta non è arrivata: può aver scritto. Mai ripetuta.
            throw new OpcUaDriverException(
                $"Scrittura di {address}, esito ignoto: {e.Message} Non è stata ripetuta: verifica sull'impianto.", true);
        }

        var results = risposta.Results;
        var esito = results is { Count: 1 } ? results[0] : StatusCodes.BadUnexpectedError;
        if (StatusCode.IsBad(esito) && RifiutoCerto(esito))
            throw new OpcUaDriverException(
                $"Il server ha rifiutato la scrittura di {address}: {Nome(esito)}. Non è stata ripetuta.");
        if (StatusCode.IsBad(esito))
            throw new OpcUaDriverException(
                $"Scrittura di {address}, esito ignoto: il server risponde {Nome(esito)}, che non esclude che sia arrivata al " +
                "dispositivo. Non è stata ripetuta: verifica sull'impianto.", sarebbeGiaArrivata: true);
        return true;
    }

    /// <summary>
    /// Il server ha capito e non ha scritto: il nodo non c'è, non è scrivibile, il tipo non
    /// è quello, l'utente o il canale non possono. Tutti gli altri esiti (canale caduto,
    /// timeout) non dicono se la scrittura è arrivata e si trattano come ESITO IGNOTO.
    /// </summary>
    public static bool RifiutoCerto(StatusCode esito) => (esito.Code & 0xFFFF0000) switch
    {
        0x801F0000 => true,   // BadUserAccessDenied
        0x80330000 => true,   // BadNodeIdInvalid
        0x80340000 => true,   // BadNodeIdUnknown
        0x80350000 => true,   // BadAttributeIdInvalid
        0x80360000 => true,   // BadIndexRangeInvalid
        0x80370000 => true,   // BadIndexRangeNoData
        0x80380000 => true,   // BadDataEncodingInvalid
        0x80390000 => true,   // BadDataEncodingUnsupported
        0x803B0000 => true,   // BadNotWritable
        0x803C0000 => true,   // BadOutOfRange
        0x803D0000 => true,   // BadNotSupported
        0x80730000 => true,   // BadWriteNotSupported
        0x80740000 => true,   // BadTypeMismatch
        0x80E60000 => true,   // BadSecurityModeInsufficient
        _ => false,
    };

    /// <summary>
    /// Il numero <b>del tipo del tag</b>, non uno coerente: un Int32 nel campo di un
    /// Int16 è un valore rotto, e mandarlo lo stesso sarebbe mentire sul campo.
    /// </summary>
    public static object Converti(object? value, PlcDataType tipo, string address)
    {
        switch (tipo)
        {
            case PlcDataType.Bool:
                return value switch
                {
                    bool b => (object)b,
                    sbyte or byte or short or ushort or int or uint or long or ulong =>
                        Convert.ToDecimal(value, CultureInfo.InvariantCulture) switch
                        {
                            decimal d when d == 0 => false,
                            decimal d when d == 1 => true,
                            _ => throw new OpcUaDriverException($"Valore «{value}» non è un Bool per {address}: ammessi true/false o 1/0."),
                        },
                    string s => s.Trim().ToLowerInvariant() switch
                    {
                        "true" or "1" or "vero" => true,
                        "false" or "0" or "falso" => false,
                        _ => throw new OpcUaDriverException($"Valore «{value}» non è un Bool per {address}: ammessi true/false o 1/0."),
                    },
                    _ => throw new OpcUaDriverException($"Valore «{value}» non è un Bool per {address}: ammessi true/false o 1/0."),
                };
            case PlcDataType.String:
                return value as string
                    ?? throw new OpcUaDriverException($"Valore «{value}» non è un testo per {address}: un String si scrive con un testo.");
            case PlcDataType.Real:
            {
                var d = Reale(value, tipo, address);
                if (Math.Abs(d) > float.MaxValue)
                    throw new OpcUaDriverException($"Valore «{value}» fuori dal campo di un Real per {address}.");
                return (float)d;
            }
            case PlcDataType.LReal:
                return Reale(value, tipo, address);
            case PlcDataType.Byte:
                return Intero(value, tipo, address, d => (byte)d);
            case PlcDataType.SInt:
                return Intero(value, tipo, address, d => (sbyte)d);
            case PlcDataType.Int:
                return Intero(value, tipo, address, d => (short)d);
            case PlcDataType.Word or PlcDataType.UInt:
                return Intero(value, tipo, address, d => (ushort)d);
            case PlcDataType.DInt:
                return Intero(value, tipo, address, d => (int)d);
            case PlcDataType.DWord or PlcDataType.UDInt:
                return Intero(value, tipo, address, d => (uint)d);
            case PlcDataType.LInt:
                return Intero(value, tipo, address, d => (long)d);
            case PlcDataType.ULInt:
                return Intero(value, tipo, address, d => (ulong)d);
            default:
                throw new OpcUaDriverException($"Il tipo {tipo} non è gestito dal driver OPC UA: la scrittura non parte.");
        }
    }

    private static object Intero(object? value, PlcDataType tipo, string address, Func<decimal, object> converti)
    {
        if (value is bool)
            throw new OpcUaDriverException($"Valore «{value}» è un Bool, non un {tipo}, per {address}.");
        decimal d;
        try
        {
            d = value switch
            {
                string s => decimal.Parse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture),
                _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
            };
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            throw new OpcUaDriverException($"Valore «{value}» non convertibile in {tipo} per {address}: {ex.Message}");
        }
        if (decimal.Truncate(d) != d)
            throw new OpcUaDriverException($"Valore «{value}» non è intero: {tipo} per {address} non si arrotonda da solo.");
        try { return converti(d); }
        catch (OverflowException) { throw new OpcUaDriverException($"Valore «{value}» fuori dal campo di un {tipo} per {address}."); }
    }

    private static double Reale(object? value, PlcDataType tipo, string address)
    {
        if (value is bool)
            throw new OpcUaDriverException($"Valore «{value}» è un Bool, non un {tipo}, per {address}.");
        double d;
        try
        {
            d = value switch
            {
                string s => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture),
                _ => Convert.ToDouble(value, CultureInfo.InvariantCulture),
            };
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            throw new OpcUaDriverException($"Valore «{value}» non convertibile in {tipo} per {address}: {ex.Message}");
        }
        if (double.IsNaN(d) || double.IsInfinity(d))
            throw new OpcUaDriverException($"Valore «{value}» non è un numero finito: non si scrive in {address}.");
        return d;
    }

    // ---------------------------------------------------------------- chiamate

    /// <summary>
    /// Esegue una chiamata della sessione con il timeout di richiesta. Un errore diventa un
    /// <see cref="OpcUaDriverException"/> che dice se è un guasto di comunicazione.
    /// </summary>
    private async Task<T> ChiamataAsync<T>(Func<CancellationToken, Task<T>> chiamata, CancellationToken ct)
    {
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(_tempi.Richiesta);
        try
        {
            return await chiamata(limite.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OpcUaDriverException)
        {
            var malato = ex is ServiceResultException { StatusCode: var codice }
                && GuastoDiComunicazione(codice);
            throw new OpcUaDriverException(
                $"Richiesta a {Endpoint} non riuscita: {Perche(ex)}.",
                sarebbeGiaArrivata: false, malato: malato);
        }
    }

    /// <summary>
    /// Il guasto di comunicazione, <b>per codice OPC UA</b>: canale o sessione caduti o non
    /// validi, server fermo o non collegato, timeout.
    /// </summary>
    private static bool GuastoDiComunicazione(uint codice) => (codice & 0xFFFF0000) switch
    {
        0x80050000 => true,
        0x800A0000 => true,
        0x800C0000 => true,
        0x800D0000 => true,
        0x800E0000 => true,
        0x80220000 => true,
        0x80250000 => true,
        0x80260000 => true,
        0x80310000 => true,
        0x80840000 => true,
        0x80850000 => true,
        0x80860000 => true,
        0x808A0000 => true,
        0x80AD0000 => true,
        0x80AE0000 => true,
        _ => false,
    };

    public static string Nome(StatusCode codice)
    {
        var nome = StatusCodes.GetBrowseName(codice.Code & 0xFFFF0000);
        return string.IsNullOrEmpty(nome) ? $"0x{codice.Code:X8}" : nome;
    }

    private static string Perche(Exception ex) => ex switch
    {
        ServiceResultException s => Nome(s.StatusCode) + (string.IsNullOrWhiteSpace(s.Message) ? "" : " (" + s.Message + ")"),
        OperationCanceledException => "nessuna risposta in tempo",
        _ => ex.Message,
    };

    // ---------------------------------------------------------------- smaltimento

    public void Dispose()
    {
        if (_disposed) return;
        bool preso = _gate.Wait(TimeSpan.FromSeconds(5));
        try
        {
            lock (_stato) _disposed = true;
            Chiudi();
            if (_config is not null)
                _config.CertificateValidator.CertificateValidation -= Validazione;
        }
        finally
        {
            if (preso) _gate.Release();
        }
    }

    /// <summary>Il contesto di telemetria dello stack OPC UA, muto: nessun log.</summary>
    private sealed class TelemetriaMuta : TelemetryContextBase
    {
        public TelemetriaMuta() : base(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance) { }
    }
}
