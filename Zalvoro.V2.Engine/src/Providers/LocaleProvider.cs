using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine.Providers;

/// <summary>
/// Il fornitore delle macchine in casa. <see cref="OpenAiProvider"/> fa tutto il
/// lavoro di strumenti: questo lo include, perché il parlato è lo stesso, e prima di
/// usare un suo modello per un lavoro che ha degli strumenti controlla che quel modello
/// il lavoro lo sappia fare.
/// <para><b>Perché il controllo si fa prima e non dopo.</b> Un modello che non usa gli
/// strumenti non fa un danno vistoso: risponde a parole, e il lavoro finisce «concluso».
/// È il caso peggiore del motore, perché somiglia a un lavoro riuscito.</para>
/// </summary>
public sealed class LocaleProvider : IModelProvider
{
    public const string StrumentoDiProva = "prova_disciplina";

    public string Name => "locale";

    public IntensitySupport Supports(ModelIntensity intensity) => intensity switch
    {
        // Il server locale non riceve nessun grado di ragionamento: l'intensità dà
        // soltanto margine in uscita (<see cref="IntensitySupport.ExtraOutputTokens"/>).
        ModelIntensity.Rapida           => new IntensitySupport(false, "il server locale non riceve nessun grado di ragionamento"),
        ModelIntensity.Normale        => new IntensitySupport(false, "nessun grado di ragionamento, più 4.000 token di margine in uscita", ExtraOutputTokens: 4000),
        ModelIntensity.Approfondita      => new IntensitySupport(false, "nessun grado di ragionamento, più 12.000 token di margine in uscita", ExtraOutputTokens: 12000),
        ModelIntensity.Massima  => new IntensitySupport(false, "nessun grado di ragionamento, più 32.000 token di margine in uscita", ExtraOutputTokens: 32000),
        _                            => new IntensitySupport(false, $"intensità sconosciuta ({intensity}): nessun parametro aggiunto alla chiamata")
    };

    private string _indirizzo;
    private readonly OpenAiProvider _dentro;

    /// <summary>
    /// OpenAiProvider pretende un HttpClient, che in .NET si fa una volta sola per tutto il
    /// processo: passandoglielo non se ne crea uno a ogni chiamata.
    /// </summary>
    public LocaleProvider(System.Net.Http.HttpClient http, string baseUrl, string chiave = null)
    {
        _indirizzo = baseUrl;
        _dentro = new OpenAiProvider(http, chiave ?? "", baseUrl);
        ControlloAllAvvio = true;
        _unaSolaVolta = new System.Threading.SemaphoreSlim(1, 1);
    }

    private readonly System.Threading.SemaphoreSlim _unaSolaVolta;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, EsitoDisciplina> _esito = new();

    /// <summary>
    /// Esegue la prova al massimo una volta per modello e ne memorizza l'esito: la disciplina di un
    /// modello non cambia da una chiamata all'altra, e ogni prova è un'altra inferenza.
    /// Il lucchetto evita che due lavori in parallelo facciano la prova due volte.
    /// </summary>
    public async Task<EsitoDisciplina> EsitoDelControllo(string modello, CancellationToken ct = default)
    {
        var chiave = modello ?? "";
        if (_esito.TryGetValue(chiave, out var gia)) return gia;
        await _unaSolaVolta.WaitAsync(ct);
        try
        {
            if (_esito.TryGetValue(chiave, out gia)) return gia;
            return _esito[chiave] = await Prova(modello, true, ct);
        }
        finally { _unaSolaVolta.Release(); }
    }

    /// <summary>
    /// Con questo attivo, un lavoro che ha strumenti non gira mai su un modello che non ha
    /// passato la prova di disciplina — <b>letto da <see cref="CompleteAsync"/></b>.
    /// Chiunque chiami questo fornitore senza strumenti è servito senza prova.
    /// </summary>
    public bool ControlloAllAvvio { get; init; }

    public async Task<ModelResponse> CompleteAsync(ModelRequest request, CancellationToken ct)
    {
        if (ControlloAllAvvio && request.Tools.Count > 0)
        {
            var esito = await EsitoDelControllo(request.Model, ct);
            if (!esito.Passata)
                throw new ModelProviderException(Name,
                    "il modello in casa non ha passato la prova di disciplina, quindi non viene " +
                    "usato per un lavoro che richiede strumenti: " + esito.Motivo,
                    retryable: false);
        }
        return await _dentro.CompleteAsync(request, ct);
    }

    /// <summary>
    /// Il controllo. Manda al server la richiesta di uno strumento finto con una parola
    /// fissa e guarda che cosa torna. Se torna la chiamata a strumento, il campo
    /// <c>tool_calls</c> esiste e il modello è adatto.
    /// Se torna a parole, il server c'è e risponde — che è già informazione —
    /// ma non strumenti: funzionerà per parlare, per Zalvoro no.
    /// </summary>
    public Task<EsitoDisciplina> ProvaDisciplina(string modello, CancellationToken ct = default)
        => Prova(modello, false, ct);

    private async Task<EsitoDisciplina> Prova(string modello, bool propaga, CancellationToken ct)
    {
        var strumento = new ToolDefinition(StrumentoDiProva,
            "Prova di collegamento: chiamalo con parola=\"ok\". Non fa niente.",
            EffectClass.ReadOnlyAnalysis,
            new[] { new ToolParameter("parola", "string", "Scrivi esattamente: ok", true) });

        var req = new ModelRequest(
            Model: modello,
            SystemPrompt: "Sei un agente che usa strumenti. Rispondi chiamando lo strumento, non a parole.",
            Messages: new[] { new ModelMessage(ModelRole.User,
                "Chiama prova_disciplina con parola=\"ok\".") },
            Tools: new[] { strumento },
            MaxOutputTokens: 256);

        ModelResponse risposta;
        try { risposta = await _dentro.CompleteAsync(req, ct); }
        catch (Exception e) when (!propaga)
        {
            return EsitoDisciplina.Male($"il server del modello a {_indirizzo} non ha risposto: {e.Message}");
        }

        if (risposta.ToolCalls.Count > 0)
        {
            var nome = risposta.ToolCalls[0].ToolName;
            return nome == StrumentoDiProva
                ? EsitoDisciplina.Bene()
                : EsitoDisciplina.Male($"il server ha risposto con una chiamata a '{nome}' invece che a " +
                  $"'{StrumentoDiProva}': il modello non sta leggendo gli strumenti che riceve.");
        }

        // Ha scritto la chiamata a parole: è il caso peggiore, perché sembra un lavoro riuscito.
        if ((risposta.Text ?? "").Contains(StrumentoDiProva, StringComparison.OrdinalIgnoreCase))
            return EsitoDisciplina.Male(
                $"il modello ha scritto la chiamata a parole invece di farla: il server a {_indirizzo} " +
                "riceve gli strumenti ma non traduce la risposta nel campo 'tool_calls'. " +
                "Zalvoro vedrebbe una risposta senza strumenti e la prenderebbe per un lavoro " +
                "finito. Serve un modello con il tool calling nativo, o un modello di chat " +
                "diverso sul server.");

        return EsitoDisciplina.Male(
            $"il server a {_indirizzo} ha risposto senza nessuna chiamata a strumento e senza nominarla: " +
            "o scarta l'elenco degli strumenti, o il modello non li usa. In Zalvoro lo strumento " +
            "e' l'unica via per fare qualcosa.");
    }

    public sealed record EsitoDisciplina(bool Passata, string Motivo)
    {
        public static EsitoDisciplina Bene() => new(true, "");
        public static EsitoDisciplina Male(string motivo) => new(false, motivo);
    }
}
