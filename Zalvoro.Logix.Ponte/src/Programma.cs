/*
 * Runs a bridge process that speaks one JSON request per line on standard input and answers one
 * JSON line per request, echoing its id. Main handles "avvia" itself by loading a ClienteSdk, and
 * sends every other verb through EseguiAsync to a Lavoro. Console.Out and Console.Error are
 * redirected through ScrittoreNelRegistro into a RegistroSdk, so console text never mixes with
 * replies written to the raw stdout stream. RegistroSdk keeps up to Massimo raw entries per reset
 * plus readable lines. Those entries are built by Descrizione, which turns arbitrary values into
 * text or serializable trees, and RegistratoreEventi is a DispatchProxy that logs interface calls
 * into a RegistroSdk and returns neutral values.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalvoro.V2.Logix.Ponte;

/// <summary>
/// Ponte verso il Logix Designer SDK.
///
/// Parla con Zalvoro su flussi standard con un formato a righe:
/// una richiesta JSON per riga su input, una risposta JSON per riga su output.
///
/// Forma della richiesta:   {"id":1,"cmd":"variabili","arg":{"progetto":...}}
/// Forma della risposta:    {"id":1,"ok":true,"dato":...}   oppure   {"id":1,"ok":false,"errore":"..."}
/// </summary>
public static class Programma
{
    /// <summary>I verbi che Zalvoro sa chiedere.</summary>
    public static readonly IReadOnlyList<string> Operazioni =
    [
        "sessioni",
        "apri",
        "chiudi",
        "dispositivi",
        "unita",
        "variabili",
        "compila",
        "esporta",
        "importa",
        "salva",
        "archivia",
    ];

    /// <summary>
    /// Unindented output keeps each serialized reply on a single line, which the line protocol
    /// depends on.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static async Task<int> Main(string[] argomenti)
    {
        Console.InputEncoding = Encoding.UTF8;
        // Both writers wrap the raw standard streams and are opened before
        // Console.SetOut/SetError, so replies still reach the real stdout after redirection.
        // UTF8Encoding(false) writes no BOM, and AutoFlush sends each reply line immediately.
        var stava = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        var errori = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };

        // Ogni scritta su stdout/stderr del processo finisce nel registro invece che
        // nel protocollo.
        var registro = new RegistroSdk();
        // From here on, anything written through Console.Out or Console.Error becomes a registro
        // entry rather than protocol output.
        Console.SetOut(new ScrittoreNelRegistro(registro));
        Console.SetError(new ScrittoreNelRegistro(registro));

        // In "--sdk [path]" mode the client is loaded once and origin, project type name and
        // version are printed tab-separated. The process exits with 0, or with 2 after writing the
        // error message to stderr.
        if (argomenti.Length > 0 && argomenti[0] == "--sdk")
        {
            try
            {
                // The optional second argument is the path handed to Carica; without it Carica
                // receives null.
                var candidato = ClienteSdk.Carica(argomenti.Length > 1 ? argomenti[1] : null);
                stava.WriteLine($"{candidato.Origine}\t{candidato.TipoProgetto.FullName}\t{candidato.Versione}");
                return 0;
            }
            catch (Exception ex) { errori.WriteLine(ex.Message); return 2; }
        }

        ClienteSdk? cliente = null;
        // The lambda captures the variable cliente, not its current value. Whenever Lavoro invokes
        // it, it yields the client from the latest "avvia", or throws if none has been loaded, and
        // that exception becomes an error reply.
        var lavoro = new Lavoro(() => cliente ?? throw new InvalidOperationException("Il ponte non e' avviato: manca «avvia»."), registro);

        string? riga;
        // At end of input the loop stops, ChiudiTutto closes the open work and the process exits
        // with 0.
        while ((riga = Console.In.ReadLine()) is not null)
        {
            // Un BOM (ef bb bf) in testa alla riga viene tolto: toglierlo sempre non costa.
            riga = riga.TrimStart('\uFEFF');
            // Blank or whitespace-only lines get no reply at all.
            if (riga.Trim().Length == 0) continue;

            // id lives outside the try so the error reply can echo it; if the line fails to parse,
            // the reply carries id null.
            JsonNode? id = null;
            try
            {
                // Parse throws on malformed JSON, while valid JSON that is not an object, such as
                // [1,2], yields null from the cast and triggers the explicit error.
                var radice = JsonNode.Parse(riga) as JsonObject
                    ?? throw new InvalidOperationException("La richiesta non e' un oggetto JSON.");
                // DeepClone gives a copy detached from the request tree for use in the reply.
                id = radice["id"]?.DeepClone();
                // A missing or null cmd becomes "", which EseguiAsync rejects as unknown; a
                // numeric cmd makes GetValue<string> throw.
                string comando = radice["cmd"]?.GetValue<string>() ?? "";
                // A missing or non-object arg counts as empty, so every Str lookup then yields "".
                var argomentiJson = radice["arg"] as JsonObject ?? new JsonObject();

                object? risposta;
                // "avvia" is handled here rather than in EseguiAsync because it assigns cliente,
                // which only Main holds.
                if (comando == "avvia")
                {
                    // Avviare di nuovo sostituisce il cliente in corso.
                    cliente = ClienteSdk.Carica(Str(argomentiJson, "cliente"));
                    risposta = new
                    {
                        origine = cliente.Origine,
                        tipo = cliente.TipoProgetto.FullName,
                        versione = cliente.Versione,
                        note = cliente.Note,
                    };
                }
                else
                {
                    // CancellationToken.None is passed and the call is awaited, so each request
                    // finishes before the next line is read.
                    risposta = await EseguiAsync(lavoro, comando, argomentiJson, CancellationToken.None);
                }

                stava.WriteLine(JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["ok"] = true,
                    ["dato"] = risposta,
                }, Json));
            }
            catch (Exception ex)
            {
                // Any exception, whether from parsing, an unknown verb or the work itself, becomes
                // an ok:false reply with Spiega's text and the exception's short type name, and
                // the loop goes on.
                stava.WriteLine(JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["ok"] = false,
                    ["errore"] = Spiega(ex),
                    ["tipo"] = ex.GetType().Name,
                }, Json));
            }
            id = null;
        }

        lavoro.ChiudiTutto();
        return 0;
    }

    /// <summary>
    /// Esegue un comando.
    /// </summary>
    public static async Task<object?> EseguiAsync(Lavoro lavoro, string comando, JsonObject a, CancellationToken ct)
    {
        // Matching is ordinal and case-sensitive, so "Apri" is rejected. "avvia" appears only in
        // the message because Main intercepts it before this call.
        if (!Operazioni.Contains(comando, StringComparer.Ordinal))
        {
            throw new InvalidOperationException(
                $"Operazione «{comando}» sconosciuta al ponte Logix. " +
                $"Ammesse: avvia, {string.Join(", ", Operazioni)}.");
        }

        // The result of Lavoro.Chiudi is not used; the reply is always {chiuso:true}.
        if (comando == "chiudi")
        {
            lavoro.Chiudi(Str(a, "progetto"));
            return new { chiuso = true };
        }

        // Each verb maps named arg fields onto Lavoro parameters, with absent fields arriving as
        // "" and soloErrori as false. The default arm is reached only by a name listed in
        // Operazioni without a case here.
        return comando switch
        {
            "sessioni" => lavoro.Sessioni(Str(a, "radiceCopie")),

            "apri" => await lavoro.ApriAsync(
                Str(a, "progetto"), Str(a, "percorso"), Str(a, "radiceCopie"), ct),

            "dispositivi" => lavoro.Dispositivi(Str(a, "progetto")),

            "unita" => await lavoro.UnitaAsync(Str(a, "progetto"), ct),

            "variabili" => await lavoro.VariabiliAsync(Str(a, "progetto"), Str(a, "tabella"), ct),

            "compila" => await lavoro.CompilaAsync(
                Str(a, "progetto"), Bool(a, "soloErrori"), Str(a, "radiceCopie"), ct),

            "esporta" => await lavoro.EsportaAsync(
                Str(a, "progetto"), Str(a, "nome"), Str(a, "destinazione"), ct),

            "importa" => await lavoro.ImportaAsync(
                Str(a, "progetto"), Str(a, "sorgente"), Str(a, "nome"),
                Str(a, "radiceCopie"), Str(a, "archivio"), ct),

            "salva" => await lavoro.SalvaAsync(Str(a, "progetto"), Str(a, "radiceCopie"), ct),

            "archivia" => lavoro.Archivia(Str(a, "progetto"), Str(a, "archivio")),

            _ => throw new InvalidOperationException("Operazione «" + comando + "» sconosciuta."),
        };
    }

    /// <summary>
    /// a["nome"] solo se e' un valore stringa JSON reale; altrimenti stringa vuota
    /// (anche quando il campo manca o vale null).
    /// </summary>
    private static string Str(JsonObject a, string nome) => a[nome] is JsonValue v && v.TryGetValue<string>(out var testo) ? testo : "";
    /// <summary>
    /// Only a real JSON true gives true; a missing field, null, the string "true" or a number all
    /// give false.
    /// </summary>
    private static bool Bool(JsonObject a, string nome) => a[nome] is JsonValue v && v.TryGetValue<bool>(out var vero) && vero;

    /// <summary>Aggiunge al messaggio dell'errore una spiegazione per i guasti noti.</summary>
    public static string Spiega(Exception ex)
    {
        // GetBaseException returns the innermost inner exception, so the checks below see the
        // deepest message, not a wrapper's.
        string radice = ex.GetBaseException().Message;
        // The checks run in order and the first match wins; a message containing both "license"
        // and "token" gets only the license hint.
        if (radice.Contains("license", StringComparison.OrdinalIgnoreCase))
        {
            return radice + " — Il Logix Designer SDK richiede la licenza Studio 5000 Logix Designer Professional o il toolkit SDK (note della SDK 2.01); secondo fonti di terzi l'attivazione controllata e' la funzione «LDSDK.EXE» in FactoryTalk Activation Manager.";
        }

        // The port number and "Unavailable" are matched case-sensitively, "connection refused" in
        // any case.
        if (radice.Contains("53204", StringComparison.Ordinal)
            || radice.Contains("connection refused", StringComparison.OrdinalIgnoreCase)
            || radice.Contains("Unavailable", StringComparison.Ordinal))
        {
            return radice + " — Il servizio del Logix Designer SDK non risponde sulla porta 53204 (GR001D p. 7): controlla che sia installato e avviato, e che la porta sia libera.";
        }

        if (radice.Contains("token", StringComparison.OrdinalIgnoreCase)
            || radice.Contains("FactoryTalk", StringComparison.OrdinalIgnoreCase))
        {
            return radice + " — Il servizio chiede l'identita' FactoryTalk dell'utente: il ponte va avviato dalla sessione Windows di chi e' collegato a FactoryTalk.";
        }

        // A message matching none of the patterns is returned unchanged.
        return radice;
    }
}

/// <summary>
/// Cattura in memoria di tutto cio' che l'SDK dice: gli eventi, le chiamate, i
/// risultati, le eccezioni e la console del processo (Console.SetOut/SetError).
/// </summary>
public sealed class RegistroSdk
{
    /// <summary>
    /// Every member that touches the three collections takes this lock, so concurrent writers never
    /// interleave within them and readers get consistent snapshots.
    /// </summary>
    private readonly object _serratura = new();
    /// <summary>
    /// Readable lines have no cap of their own, but one is added only when the matching raw entry
    /// was accepted under the Massimo limit.
    /// </summary>
    private readonly List<string> _righe = new();
    private readonly List<object?> _grezzo = new();
    /// <summary>
    /// Counts entries refused after _grezzo reached Massimo; Grezzo reports the count.
    /// </summary>
    private int _scartati;

    /// <summary>
    /// Quante voci conservo per richiesta; le successive sono solo contate.
    /// </summary>
    public const int Massimo = 2000;

    /// <summary>
    /// Clears both lists and the discard count; the per-request meaning of Massimo holds only if
    /// this runs before each request's work.
    /// </summary>
    public void Inizia()
    {
        lock (_serratura)
        {
            _righe.Clear();
            _grezzo.Clear();
            _scartati = 0;
        }
    }

    /// <summary>
    /// Returns a copied array, so callers can enumerate while new entries keep arriving.
    /// </summary>
    public IReadOnlyList<string> Righe { get { lock (_serratura) return _righe.ToArray(); } }

    /// <summary>
    /// With 2000 entries kept and 5 discarded, the snapshot holds 2001 items, the last being "…
    /// altre 5 voci non conservate".
    /// </summary>
    public IReadOnlyList<object?> Grezzo
    {
        get
        {
            lock (_serratura)
            {
                // Le voci che non ho conservato devono dirlo aggiungendo «altre N
                // voci non conservate»
                // per non restituire una lista silenziosamente accorciata.
                return _scartati == 0 ? _grezzo.ToArray() : _grezzo.Concat(new object?[] { $"… altre {_scartati} voci non conservate" }).ToArray();
            }
        }
    }

    public void Evento(string metodo, object?[] argomenti)
    {
        // A DispatchProxy may pass a null argument array for parameterless methods; it is treated
        // as empty.
        var a = argomenti ?? Array.Empty<object?>();

        lock (_serratura)
        {
            // Once full, the event is only counted: neither its raw entry nor its text lines are
            // kept.
            if (_grezzo.Count >= Massimo) { _scartati++; return; }

            _grezzo.Add(new Dictionary<string, object?>
            {
                ["evento"] = metodo,
                ["argomenti"] = a.Select(v => Descrizione.Grezza(v)).ToList(),
            });

            // Il testo leggibile di ogni argomento va anche nelle righe.
            foreach (var v in a)
            {
                var riga = Descrizione.Testo(v);
                // Arguments whose readable text is empty add no line.
                if (riga.Length > 0) _righe.Add(riga);
            }
        }
    }

    /// <summary>Una scritta su Console.Out o Console.Error dell'SDK.</summary>
    public void Console(string riga)
    {
        // Blank console text is dropped without being counted as discarded.
        if (string.IsNullOrWhiteSpace(riga)) return;
        lock (_serratura)
        {
            if (_grezzo.Count >= Massimo) { _scartati++; return; }
            _grezzo.Add(new Dictionary<string, object?> { ["console"] = riga });
            // The raw entry keeps the text as written; the readable line is trimmed.
            _righe.Add(riga.Trim());
        }
    }

    public void Chiamata(string metodo, string firma, IReadOnlyList<string> argomenti)
    {
        lock (_serratura)
        {
            // Calls add only a raw entry, never a readable line.
            if (_grezzo.Count >= Massimo) { _scartati++; return; }
            _grezzo.Add(new Dictionary<string, object?>
            {
                ["chiamata"] = metodo,
                ["firma"] = firma,
                ["argomenti"] = argomenti.ToList(),
            });
        }
    }

    /// <summary>Il valore che un metodo ha restituito.</summary>
    public void Risultato(string metodo, object? valore)
    {
        lock (_serratura)
        {
            if (_grezzo.Count >= Massimo) { _scartati++; return; }
            _grezzo.Add(new Dictionary<string, object?>
            {
                ["risultato"] = metodo,
                ["valore"] = Descrizione.Grezza(valore),
            });

            // The returned value also becomes a readable line, unless its text is empty.
            var riga = Descrizione.Testo(valore);
            if (riga.Length > 0) _righe.Add(riga);
        }
    }

    /// <summary>Un metodo che getta.</summary>
    public void Eccezione(string metodo, Exception ex)
    {
        lock (_serratura)
        {
            if (_grezzo.Count >= Massimo) { _scartati++; return; }
            // Grezza(ex) adds the exception's public properties, minus TargetSite, StackTrace and
            // Data.
            _grezzo.Add(new Dictionary<string, object?>
            {
                ["eccezione"] = metodo,
                ["tipo"] = ex.GetType().FullName,
                ["messaggio"] = ex.Message,
                ["proprieta"] = Descrizione.Grezza(ex),
            });
        }
    }
}

/// <summary>
/// Trasforma un valore passato dall'SDK in testo leggibile o in dati serializzabili.
/// </summary>
public static class Descrizione
{
    /// <summary>
    /// Le proprieta' che, se presenti, descrivono il valore in una riga di testo.
    /// </summary>
    private static readonly string[] CampiDiTesto =
    [
        "Severity", "Level", "Type", "Kind", "Category", "Code", "Number", "Id",
        "Routine", "RoutineName", "Program", "ProgramName", "Object", "Location",
        "Line", "LineNumber", "Rung", "RungNumber", "Message", "Description", "Text",
        "Details",
    ];

    /// <returns>Una riga per Zalvoro («voci»); stringa vuota se non c'è nulla di detto.</returns>
    public static string Testo(object? o)
    {
        // A null value gives "", strings are trimmed, and an exception contributes only its
        // Message.
        switch (o)
        {
            case null: return "";
            case string s: return s.Trim();
            case Exception ex: return ex.Message;
        }

        var t = o.GetType();

        // Invariant culture keeps numbers locale-independent: 1.5 gives "1.5" even where the
        // decimal separator is a comma.
        if (t.IsPrimitive || t.IsEnum || o is decimal)
            return Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";

        // Strings are handled above, so they never reach this branch as character sequences. Other
        // collections give one line per non-empty item, capped at 500 items, recursing through
        // Testo.
        if (o is System.Collections.IEnumerable come)
        {
            return string.Join("\n", come.Cast<object?>().Take(500).Select(Testo).Where(x => x.Length > 0));
        }

        var campi = new List<string>();
        // Known property names are tried in this fixed order. An object with Severity "Error" and
        // Message "x" gives "Severity: Error; Message: x".
        foreach (var nome in CampiDiTesto)
        {
            var campo = t.GetProperty(nome, BindingFlags.Public | BindingFlags.Instance);
            // Indexers named like a known field are skipped because they cannot be read without
            // arguments.
            if (campo is null || campo.GetIndexParameters().Length != 0) continue;

            object? v;
            // A getter that throws just drops that field.
            try { v = campo.GetValue(o); } catch { continue; }
            if (v is null) continue;
            var riga = Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "";
            if (riga.Length == 0) continue;

            campi.Add(nome + ": " + riga);
        }
        if (campi.Count > 0) return string.Join("; ", campi);

        // Object.ToString defaults to the full type name, which says nothing about the value, so
        // that case becomes "".
        var str = o.ToString() ?? "";
        return str == t.FullName ? "" : str.Trim();
    }

    /// <summary>
    /// L'argomento intero, serializzabile: tipo .NET e ogni proprietà raggiungibile.
    /// </summary>
    public static object? Grezza(object? o, int profondita = 0)
    {
        if (o is null) return null;

        var t = o.GetType();

        // Strings, primitives and decimals are returned as they are, for the serializer to write
        // natively.
        if (o is string || t.IsPrimitive || o is decimal) return o;
        // Enums, dates, Guids and TimeSpans become invariant-culture strings.
        if (t.IsEnum || o is DateTime || o is DateTimeOffset || o is Guid || o is TimeSpan)
            return Convert.ToString(o, CultureInfo.InvariantCulture);

        // At depth 3 composite values collapse to ToString, which bounds the recursion and stops
        // reference cycles; leaf values above are still kept at any depth.
        if (profondita >= 3) return o.ToString();

        // Tipi, delegati, task e oggetti di riflessione: solo il nome del tipo.
        if (o is Type st) return st.FullName;
        // Delegates, tasks and reflection objects are reduced to their type name instead of being
        // walked.
        if (o is Delegate || o is Task || o is MemberInfo || o is Assembly)
            return t.FullName;

        // Dictionaries are checked before IEnumerable because they are enumerable too. Only the
        // first 200 entries are read, and keys with the same string form overwrite each other.
        if (o is System.Collections.IDictionary dizionario)
        {
            var p = new Dictionary<string, object?>();
            foreach (System.Collections.DictionaryEntry v in dizionario)
            {
                if (p.Count >= 200) break;
                p[Convert.ToString(v.Key, CultureInfo.InvariantCulture) ?? ""] = Grezza(v.Value, profondita + 1);
            }

            return p;
        }

        if (o is System.Collections.IEnumerable come)
        {
            // Other collections keep only their first 200 items.
            return come.Cast<object?>().Take(200).Select(x => Grezza(x, profondita + 1)).ToList();
        }

        // Il resto: il tipo e le proprietà pubbliche.
        var d = new Dictionary<string, object?> { ["$tipo"] = t.FullName };

        // d starts with "$tipo" and entries are added only while d.Count is at most 60, so at most
        // 60 properties are recorded.
        foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (p.GetIndexParameters().Length > 0 || d.Count > 60) continue;
            // These Exception properties are skipped.
            if (p.DeclaringType == typeof(Exception)
                && (p.Name == "TargetSite" || p.Name == "StackTrace" || p.Name == "Data")) continue;

            // A getter that throws records its base exception message in place of the value, and
            // the walk continues.
            try { d[p.Name] = Grezza(p.GetValue(o), profondita + 1); }
            catch (Exception ex) { d[p.Name] = "(non leggibile: " + ex.GetBaseException().Message + ")"; }
        }

        return d;
    }
}

/// <summary>
/// Proxy su un'interfaccia dell'SDK: registra ogni chiamata ricevuta come evento e
/// restituisce un valore neutro.
/// </summary>
public class RegistratoreEventi : DispatchProxy
{
    /// <summary>Dove scrivere. Nullo finche' il proxy non e' stato configurato.</summary>
    internal RegistroSdk? Registro { get; set; }

    /// <summary>
    /// DispatchProxy routes every interface method call here; the call is logged as an event and a
    /// neutral value of the return type is returned.
    /// </summary>
    protected override object? Invoke(MethodInfo? metodo, object?[]? argomenti)
    {
        Registro?.Evento(metodo?.Name ?? "", argomenti);
        return ValoreNeutro(metodo?.ReturnType);
    }

    public static object? ValoreNeutro(Type? tipo)
    {
        // Void methods, or a missing method, give null.
        if (tipo is null || tipo == typeof(void)) return null;
        // Plain Task and ValueTask get already-completed values.
        if (tipo == typeof(Task)) return Task.CompletedTask;
        if (tipo == typeof(ValueTask)) return default(ValueTask);
        // Task<T> is built through reflection as Task.FromResult<T> with T's default; Task<int>
        // completes with 0, Task<string> with null.
        if (tipo.IsGenericType && tipo.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var arg = tipo.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(arg)
                .Invoke(null, [arg.IsValueType ? Activator.CreateInstance(arg) : null]);
        }
        // Any other value type, including ValueTask<T>, gets its default instance; reference types
        // get null.
        return tipo.IsValueType ? Activator.CreateInstance(tipo) : null;
    }

    /// <returns>Il proxy, o null se il tipo non è un'interfaccia o il proxy non si crea.</returns>
    public static object? Per(Type tipo, RegistroSdk registro)
    {
        // DispatchProxy can only implement interfaces, so any other type gives null.
        if (!tipo.IsInterface) return null;
        try
        {
            // Create returns the proxy as the interface type; the cast reaches the
            // RegistratoreEventi instance to set its Registro.
            var p = DispatchProxy.Create(tipo, typeof(RegistratoreEventi));
            ((RegistratoreEventi)p).Registro = registro;
            return p;
        }
        catch (Exception) { return null; }
    }
}

/// <summary>Inoltra ogni riga di Console.Out/Console.Error al registro.</summary>
public sealed class ScrittoreNelRegistro : TextWriter
{
    private readonly RegistroSdk _registro;
    /// <summary>
    /// Holds the current unfinished line; it also serves as the lock, so characters from concurrent
    /// writers do not interleave mid-line.
    /// </summary>
    private readonly StringBuilder _riga = new();

    public ScrittoreNelRegistro(RegistroSdk registro) => _registro = registro;

    public override Encoding Encoding => Encoding.UTF8;

    public override void Write(char value)
    {
        lock (_riga)
        {
            // Only '\n' ends a line, and a trailing '\r' is removed, so "abc\r\n" gives "abc".
            // Text without a final newline stays buffered.
            if (value == '\n') { _registro.Console(_riga.ToString().TrimEnd('\r')); _riga.Clear(); return; }
            _riga.Append(value);
        }
    }

    /// <summary>
    /// Strings are fed one character at a time, so a line split across several Write calls is
    /// joined before it reaches the registro.
    /// </summary>
    public override void Write(string? value) { if (value is null) return; foreach (var c in value) Write(c); }
    /// <summary>
    /// The line always ends with '\n', whatever NewLine is set to.
    /// </summary>
    public override void WriteLine(string? value) { Write(value); Write('\n'); }
}
