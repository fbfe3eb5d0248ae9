using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

/// <summary>
/// L'esito di una negoziazione con la politica della <em>bottega</em>: se e' ammessa, il perche' quando
/// non lo e', e l'ambito del permesso quando lo e'.
/// </summary>
public sealed record EsitoBottega(bool Si, string Perche, AmbitoPermesso? Ambito = null);

/// <summary>
/// La negoziazione del permesso a scrivere dentro le conchiglie della <em>bottega</em>.
/// <para>
/// È il controllo del costruttore messo davanti alla domanda giusta: oltre all'effetto, chiede se
/// l'<em>oggetto</em> dell'effetto — il blocco e il suo tipo — sia uno di quelli che la bottega si
/// aspetta, e che l'operazione nomini la copia di lavoro e la CPU su cui scrive.
/// </para>
/// </summary>
public sealed class Officina
{
    public static readonly IProfiloCostruttore ProfiloSconosciuto = new SenzaBottega();

    private sealed class SenzaBottega : IProfiloCostruttore
    {
        public string Id => "sconosciuto";
        public string Nome => "costruttore sconosciuto";
        public string Ambiente => "ambiente sconosciuto";
        public string PrefissoStrumenti => "";
        public string Unita => "unita'";
        public string UnitaPlurale => "unita'";
        public StatoAmbienteEngineering Stato => StatoAmbienteEngineering.NonDisponibile;
        public string NotaSulloStato => "";
        public IReadOnlyList<string> Estensioni => Array.Empty<string>();
        public long LimiteSorgenteByte => 0;
        public (bool Si, string Perche) PuoCompilare(string? versioneProgetto) => (false, "costruttore sconosciuto");
        public (bool Si, string Perche) AmmetteInBottega(string nome, string tipo, bool dichiarataDiSicurezza)
            => (false, "il costruttore di questo progetto non e' fra quelli che Zalvoro conosce: nessuna bottega");
        public IReadOnlyList<string> OperazioniDiBottega => Array.Empty<string>();
        public string IstruzioniDelGiro => "";
    }

    private LicenzaDiPostazione _licenza;
    private ModalitaDiProgetto _modalita;
    // Quale costruttore segue ogni progetto. Senza, la bottega resta quella di TIA.
    private Func<string, IProfiloCostruttore>? _profiloDi;

    public Officina(LicenzaDiPostazione licenza, ModalitaDiProgetto modalita, Func<string, IProfiloCostruttore>? profiloDi = null)
    {
        _licenza = licenza;
        _modalita = modalita;
        _profiloDi = profiloDi;
    }

    /// <summary>
    /// Se la scrittura dentro la bottega e' ammessa per questo progetto: solo per l'import TIA, con il
    /// modulo sulla licenza, con il progetto in modalita' Officina, con un blocco che il profilo del
    /// costruttore ammette e con la copia di lavoro e la CPU nominate.
    /// </summary>
    public EsitoBottega Puo(
        string projectId,
        EffectClass classe,
        IReadOnlyDictionary<string, string> attributi)
    {
        if (classe is not EffectClass.SoftwareTiaImport)
        {
            return new EsitoBottega(false, "il permesso di bottega esiste solo per la scrittura dentro " + Assensi.ProgettoDellIde(_profiloDi?.Invoke(projectId)?.Id));
        }
        if (!Disponibile)
        {
            return new EsitoBottega(false, "questa installazione non ha il modulo «officina» sulla licenza");
        }
        if (_modalita.Per(projectId) != ModalitaAssenso.Officina)
        {
            return new EsitoBottega(false, $"il progetto è in modo {_modalita.Per(projectId)}, non in Officina");
        }

        attributi.TryGetValue("blocco", out var blocco);
        attributi.TryGetValue("tipoBlocco", out var tipoBlocco);
        attributi.TryGetValue("copia", out var copia);
        attributi.TryGetValue("dispositivo", out var dispositivo);
        // Il profilo del costruttore del progetto. Se manca si resta alla bottega di TIA.
        var profiloDelProgetto = ProfiloDi(projectId);
        bool regoleSiemens = profiloDelProgetto is null || Costruttori.ESiemens(profiloDelProgetto.Id);
        var (ammesso, motivo) = regoleSiemens
            ? Bottega.Ammette(blocco ?? "", tipoBlocco ?? "")
            : Bottega.Ammette(profiloDelProgetto!,
                blocco ?? "", tipoBlocco ?? "",
                attributi.TryGetValue("sicurezzaDichiarata", out var sd) && sd == "1");
        if (!ammesso)
        {
            return new EsitoBottega(false, motivo);
        }
        if (string.IsNullOrWhiteSpace(copia))
        {
            return new EsitoBottega(false, "l'operazione non dichiara su quale copia di lavoro sta scrivendo");
        }
        if (string.IsNullOrWhiteSpace(dispositivo))
        {
            return new EsitoBottega(false, "l'operazione non dichiara su quale CPU sta scrivendo. Per il permesso di bottega la CPU va nominata: un permesso senza CPU varrebbe anche per l'altra, che e' un'altra macchina");
        }

        return new EsitoBottega(true, "", regoleSiemens
            ? Bottega.Ambito(copia, dispositivo, blocco)
            : Bottega.Ambito(copia, dispositivo, blocco, profiloDelProgetto!));
    }

    private IProfiloCostruttore? ProfiloDi(string projectId)
    {
        if (_profiloDi is null)
        {
            return null;
        }
        try
        {
            return _profiloDi(projectId);
        }
        catch (Exception)
        {
            return ProfiloSconosciuto;
        }
    }

    /// <summary>
    /// Se la bottega è disponibile su questa installazione: la licenza deve avere il modulo «officina».
    /// </summary>
    public bool Disponibile => _licenza.Guarda().HaModulo("officina");

    /// <summary>Se, per questo progetto, l'impostazione viva è la bottega.</summary>
    public bool Accesa(string projectId)
        => Disponibile && _modalita.Per(projectId) == ModalitaAssenso.Officina;

}
