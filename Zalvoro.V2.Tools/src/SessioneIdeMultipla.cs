using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using Zalvoro.V2.Core;
using Zalvoro.V2.Documenti;

namespace Zalvoro.V2.Tools;

/// <summary>Closure decision for the single engineering copy.
/// A checkpoint is automatic save + detach only; it never compiles.</summary>
public static class ChiusuraCandidatiTia
{
    public static void SalvaEScollega(string projectId, TiaSession sessione, Func<string,EsitoSalvataggio> salva, Action<string> scollega)
    {
        if (!sessione.OwnedByZalvoro || !sessione.IsWorkingCopy) throw new InvalidOperationException("Il checkpoint automatico e' riservato ai candidati posseduti e verificati.");
        var esito = salva(projectId);
        if ((!esito.Salvato && !esito.Gia) || !string.Equals(Path.GetFullPath(esito.Percorso), Path.GetFullPath(sessione.ProjectPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Checkpoint non confermato per il candidato noto: istanza non chiusa.");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(sessione.ProjectPath)!, "zalvoro-checkpoint.json"), JsonSerializer.Serialize(new
        {
            progetto = sessione.ProjectPath,
            checkpoint_il = DateTimeOffset.UtcNow,
            salvato = esito.Salvato,
            gia_salvato = esito.Gia,
            compilazione = "salvato_non_compilato_da_checkpoint",
            chiusura = "chiusura ordinaria di Zalvoro"
        }));
        scollega(projectId);
    }
}

/// <summary>One-way gate set once a write inside the IDE lost its answer.
/// The first reason is kept, and every later request is refused with it
/// until the program is restarted and the copy reopened.</summary>
public sealed class Gelo
{
    private readonly object _serratura = new object();
    private string _motivo = "";

    public bool Congelato { get { lock (_serratura) return _motivo.Length > 0; } }
    public string Motivo { get { lock (_serratura) return _motivo; } }

    public void Congela(string motivo) { lock (_serratura) if (_motivo.Length == 0) _motivo = string.IsNullOrWhiteSpace(motivo) ? "scrittura senza risposta" : motivo; }

    public void Controlla() { var m = Motivo; if (m.Length > 0) throw new InvalidOperationException(m); }

    // Un gelo per chiave in tutto il processo: chi parla con lo stesso ponte condivide lo stesso stato.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Gelo> _perProcesso = new(StringComparer.Ordinal);

    public static Gelo PerProcesso(string chiave) => _perProcesso.GetOrAdd(chiave, _ => new Gelo());
}

/// <summary>Line-delimited client to a single engineering-copy bridge.
/// Requests are serialised and answered one for one. Whatever cannot be met
/// safely stops the session in a stated state: the bridge process is killed and
/// the next request starts a fresh one.
/// A write (<paramref name="scrittura"/>) that loses its answer also freezes
/// the session: the IDE may already have done part of the work, so the project
/// is no longer the one this session started from.</summary>
public sealed class ClientePonte : IDisposable
{
    private readonly Func<ProcessStartInfo> _avvio;
    private readonly Func<object> _argomentiAvvio;
    private readonly string _nomeIde;
    private System.Diagnostics.Process? _processo;
    private System.IO.StreamWriter? _verso;
    private System.IO.StreamReader? _da;
    private Task<string>? _stderr;
    private int _contatore;
    private readonly Gelo _gelo;
    private readonly object _serratura = new object();
    private bool _rotto;

    public ClientePonte(Func<ProcessStartInfo> avvio, Func<object> argomentiAvvio, string nomeIde, Gelo? gelo = null)
    {
        _avvio = avvio;
        _argomentiAvvio = argomentiAvvio;
        _nomeIde = nomeIde;
        _gelo = gelo ?? new Gelo();
    }

    /// <summary>What the bridge answered on its own when it started. Null
    /// until the bridge has started; a failed start never leaves a process around.</summary>
    public JsonElement? Avvio { get; private set; }

    /// <summary>True once a write stopped mid-flight and the project, whatever it
    /// is, is no longer the one this session started from.</summary>
    public bool Congelato => _gelo.Congelato;

    /// <summary>Raised when a request finds the bridge already broken and a new
    /// one had to be started. Never raised for a bridge that was alive.</summary>
    public event Action? Ripartito;

    public JsonElement Domanda(string comando, object? argomenti, TimeSpan attesa, bool scrittura = false)
    {
        ContrattoPonte.Controlla(comando);
        lock (_serratura)
        {
            _gelo.Controlla();
            Assicura();
            return Invia(comando, argomenti, attesa, scrittura);
        }
    }

    private void Assicura()
    {
        if (_processo is not null && !_processo.HasExited) return;
        bool eraPartito = _processo is not null || _rotto;
        _rotto = false;
        Chiudi();
        _processo = System.Diagnostics.Process.Start(_avvio()) ?? throw new InvalidOperationException($"Il ponte verso {_nomeIde} non e' partito.");
        _verso = _processo.StandardInput;
        _da = _processo.StandardOutput;
        _stderr = _processo.StandardError.ReadToEndAsync();
        try { Avvio = Invia("avvia", _argomentiAvvio(), TimeSpan.FromMinutes(2), false); }
        catch { Chiudi(); throw; }
        if (eraPartito)
        {
            // This is the restart case, and it answers out loud instead of going
            // quiet: the session that was there is gone, a new one was opened on
            // its own, and a request destined for a project can never land on it.
            Ripartito?.Invoke();
            throw new InvalidOperationException($"Il collegamento con {_nomeIde} si e' interrotto (il ponte e' caduto). Riapri la copia di lavoro: non do per buona una sessione che non esiste piu'.");
        }
    }

    /// <summary>Sends one request and waits for its answer. A request that gets no
    /// answer in time closes the bridge; for a write it also freezes further
    /// requests in the session.</summary>
    private JsonElement Invia(string comando, object? argomenti, TimeSpan attesa, bool scrittura)
    {
        int id = ++_contatore;
        _verso!.WriteLine(JsonSerializer.Serialize(new { id, cmd = comando, arg = argomenti ?? new { } }));
        _verso.Flush();
        var riga = _da!.ReadLineAsync();
        if (!riga.Wait(attesa))
        {
            if (scrittura)
            {
                Chiudi();
                throw Congela($"e' rimasta senza risposta per {attesa.TotalMinutes:0} minuti", comando);
            }
            Chiudi();
            throw new InvalidOperationException($"{_nomeIde} non ha risposto entro {attesa.TotalMinutes:0} minuti alla richiesta «{comando}». Il collegamento e' stato chiuso.");
        }
        string? r;
        try { r = riga.Result; }
        catch (AggregateException ex) { return Fuori(comando, scrittura, $"la lettura della risposta non e' riuscita ({ex.GetBaseException().Message})"); }
        if (r is null)
        {
            string voce = "";
            try { if (_stderr is not null && _stderr.Wait(2000)) voce = _stderr.Result; } catch { }
            Chiudi();
            _rotto = true;
            throw new InvalidOperationException($"Il ponte verso {_nomeIde} si e' chiuso durante la richiesta «{comando}»."
                + (string.IsNullOrWhiteSpace(voce) ? "" : " Ha scritto: " + voce.Trim()));
        }
        JsonElement risposta;
        try { using var doc = JsonDocument.Parse(r); risposta = doc.RootElement.Clone(); }
        catch (JsonException) { return Fuori(comando, scrittura, $"ha risposto con una riga che non e' del protocollo («{Taglia(r)}»)"); }
        if (risposta.ValueKind != JsonValueKind.Object
            || !risposta.TryGetProperty("id", out var nid) || nid.ValueKind != JsonValueKind.Number || !nid.TryGetInt32(out var ids) || ids != id)
            return Fuori(comando, scrittura, $"ha risposto a un'altra richiesta (atteso id {id}, arrivato «{Taglia(r)}»)");
        if (!risposta.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            throw new InvalidOperationException((risposta.TryGetProperty("errore", out var e) ? e.GetString() : null) ?? $"Il ponte verso {_nomeIde} ha risposto con un errore senza messaggio.");
        if (!risposta.TryGetProperty("dato", out var dato))
            return Fuori(comando, scrittura, "ha risposto «ok» senza il dato");
        return dato;
    }

    /// <summary>What a request owes back when the channel proves unreadable.
    /// The bridge is torn down either way and the next request starts fresh.
    /// A consultation then stops there, and repeating it is acceptable. A write
    /// had possibly done part of its work before the answer was lost, so that same
    /// answer also freezes any further write in this session.</summary>
    private JsonElement Fuori(string comando, bool scrittura, string cosa)
    {
        Chiudi();
        _rotto = true;
        if (scrittura) throw Congela(cosa, comando);
        throw new InvalidOperationException($"Il ponte verso {_nomeIde} {cosa} alla richiesta «{comando}». Il collegamento e' stato chiuso: la prossima richiesta riparte da un ponte nuovo.");
    }

    private InvalidOperationException Congela(string cosa, string comando)
    {
        _gelo.Congela($"Una scrittura dentro {_nomeIde} («{comando}») {cosa}. "
            + "Non so che cosa sia finito nel progetto e non proseguo su una sessione in stato ignoto. "
            + "Prima di scrivere e' stato fatto un archivio del file di progetto su disco, e il percorso e' nel registro dell'attivita': e' una copia del file com'era su disco, quindi le modifiche non ancora salvate (import precedenti compresi) li' non ci sono. "
            + "Riavvia Zalvoro e riapri la copia.");
        return new InvalidOperationException(_gelo.Motivo);
    }

    private static string Taglia(string riga) => riga.Length <= 200 ? riga : riga[..200] + "…";

    private void Chiudi()
    {
        try { if (_processo is not null && !_processo.HasExited) _processo.Kill(entireProcessTree: true); } catch { }
        try { _processo?.Dispose(); } catch { }
        _processo = null;
        _verso = null;
        _da = null;
        _stderr = null;
    }

    /// <summary>Closes the bridge input first so that it can exit on its own,
    /// then kills whatever is still running.</summary>
    public void Dispose()
    {
        lock (_serratura)
        {
            var processo = _processo;
            if (processo is not null && !processo.HasExited && _verso is not null)
            {
                // The ordinary way out: closing the input lets the bridge exit by itself.
                try { _verso.Close(); processo.WaitForExit(5000); } catch { }
            }
            Chiudi();
        }
    }
}
