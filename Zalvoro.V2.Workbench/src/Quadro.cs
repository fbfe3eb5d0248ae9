using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>I diritti letti in un momento: quali servono, come stanno, e quali mancano.</summary>
public sealed record Quadro(
    ModoBackend Modo,
    bool ApiVenduteDaZalvoro,
    IReadOnlyList<EsitoDiritto> Tutti,
    IReadOnlyList<Diritto> Servono,
    IReadOnlyList<EsitoDiritto> Mancanti)
{
    public bool SiPuoLavorare => Mancanti.Count == 0;

    public EsitoDiritto Di(Diritto d) => Tutti.First(x => x.Quale == d);
}

/// <summary>
/// Il quadro di quali diritti servono adesso, e di come stanno.
///
/// Si prende al momento in cui serve – all'avvio e a ogni ingresso –, non una volta
/// per tutte, perché una quota che sulle conversazioni si azzera da sé è una quota
/// nuova anche se il programma è rimasto aperto. Chi l'ha letta un'ora fa mostra un
/// verde che non è più vero.
///
/// Per OpenAI questo guarda solo se l'account risulta collegato: che sia collegata
/// davvero, che la sessione vada ancora e che ci sia abbastanza margine per la
/// prossima correzione lo controlla il redattore, che non parte se il limite non
/// glielo lascia fare. Qui si decide soltanto se si prova.
/// </summary>
public sealed class QuadroDiritti
{
    private readonly Commerce.Commercio _commercio;
    private readonly ComposizioneAgente _agente;
    private readonly IClock _orologio;
    private readonly LicenzaDiPostazione _licenza;

    public QuadroDiritti(Commerce.Commercio commercio, ComposizioneAgente agente, IClock clock, LicenzaDiPostazione licenzaZalvoro)
    {
        _commercio = commercio;
        _agente = agente;
        _orologio = clock;
        _licenza = licenzaZalvoro;
    }

    public bool ApiVenduteDaZalvoro => _commercio.Impostazioni.CreditiAttivi;

    public async Task<Quadro> LeggiAsync(CancellationToken ct, string? conversazioneId = null)
    {
        ModoBackend modo = _agente.Disponibile ? ModoBackend.Codex : ModoBackend.Interno;

        EsitoDiritto licenza = _licenza.Guarda().Esito;
        EsitoDiritto quaravia = _commercio.Licenze.Stato("Quaravia", Diritto.LicenzaQuaravia);
        EsitoDiritto backend = await OpenAiAsync(ct, conversazioneId);
        EsitoDiritto crediti = Saldo();

        List<EsitoDiritto> tutti = new() { licenza, backend, crediti, quaravia };
        IReadOnlyList<Diritto> servono = Diritti.Servono(modo, ApiVenduteDaZalvoro);

        // Manca solo quello che serve davvero e non è consentito. Ciò che non si è potuto leggere adesso
        // conta come mancante, ma lo dice il suo esito, non qui.
        List<EsitoDiritto> mancano = tutti.Where(e => servono.Contains(e.Quale) && !e.Consente).ToList();
        return new Quadro(modo, ApiVenduteDaZalvoro, tutti, servono, mancano);
    }

    private async Task<EsitoDiritto> OpenAiAsync(CancellationToken ct, string? conversazioneId = null)
    {
        if (!_agente.Disponibile)
        {
            return new EsitoDiritto(Diritto.CollegamentoOpenAi, StatoDiritto.Assente, _agente.Motivo, "");
        }

        StatoBackend stato = await _agente.StatoAsync(ct, conversazioneId);
        return stato.Collegamento switch
        {
            StatoCollegamento.Autenticato => new EsitoDiritto(Diritto.CollegamentoOpenAi, StatoDiritto.Valido, "", Descrivi(stato)),
            StatoCollegamento.QuotaEsaurita => new EsitoDiritto(
                Diritto.CollegamentoOpenAi, StatoDiritto.Esaurito,
                "La quota dell'account OpenAI collegato è finita. Il lavoro resta: riprende quando la finestra si azzera.",
                Descrivi(stato)),
            StatoCollegamento.NonCollegato => new EsitoDiritto(Diritto.CollegamentoOpenAi, StatoDiritto.Assente, stato.Motivo, ""),
            StatoCollegamento.ErroreServizio or StatoCollegamento.ReteAssente => EsitoDiritto.Ignoto(
                Diritto.CollegamentoOpenAi,
                "Non è stato possibile verificare l'account OpenAI adesso: " + stato.Motivo),
            _ => new EsitoDiritto(Diritto.CollegamentoOpenAi, StatoDiritto.Assente, stato.Motivo, ""),
        };
    }

    /// <summary>La quota dell'account collegato e quando si azzera.</summary>
    private static string Descrivi(StatoBackend s)
    {
        string conto = s.Conto.Email is { Length: > 0 } e ? $"Account {e}" : "Account collegato";
        string piano = s.Conto.Piano is { Length: > 0 } p ? $" (piano {p})" : "";
        FinestraQuota? finestra = s.Quota?.Primaria;
        if (finestra is null)
        {
            return $"{conto}{piano}. Quota non leggibile adesso.";
        }

        string quando = finestra.SiAzzeraIl is { } z ? $", si azzera il {z.LocalDateTime:g}" : "";
        return $"{conto}{piano}. Quota usata al {finestra.UsataPercento}%{quando}. Letta il {s.Quota!.Letta.LocalDateTime:g}.";
    }

    /// <remarks>
    /// I crediti per le API di OpenAI sono un saldo del registro, non una lettura del backend.
    /// </remarks>
    private EsitoDiritto Saldo()
    {
        if (!_commercio.Impostazioni.CreditiAttivi)
        {
            return new EsitoDiritto(Diritto.SaldoApiZalvoro, StatoDiritto.Valido, "",
                "Le API vendute da Zalvoro non sono attive su questa installazione: non c'è niente da scalare.");
        }

        string? conto = _commercio.ContoAttivo;
        if (conto is null)
        {
            return EsitoDiritto.Ignoto(Diritto.SaldoApiZalvoro,
                "Non si sa a quale conto attribuire il consumo: serve l'accesso.");
        }

        int saldo = _commercio.Crediti.Saldo(conto);
        return saldo > 0
            ? new EsitoDiritto(Diritto.SaldoApiZalvoro, StatoDiritto.Valido, "", $"Saldo {saldo} crediti.")
            : new EsitoDiritto(Diritto.SaldoApiZalvoro, StatoDiritto.Esaurito,
                "Crediti API esauriti. Ricarica per usare le API vendute da Zalvoro: il lavoro fatto resta nel registro.",
                $"Saldo {saldo} crediti.");
    }

    public EsitoDiritto Quaravia() => _commercio.Licenze.Stato("Quaravia", Diritto.LicenzaQuaravia);

    /// <summary>Il motivo di fila per mostrare perché non si parte.</summary>
    public static string Perche(Quadro q)
    {
        return string.Join(" ", q.Mancanti.Select(m => m.Motivo));
    }

    public IClock Orologio => _orologio;
}
