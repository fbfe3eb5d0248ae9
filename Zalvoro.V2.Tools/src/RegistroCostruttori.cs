using System.Collections.Concurrent;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Il catalogo dei costruttori di cui il motore sa tradurre un progetto.
/// Non e' una voce di configurazione: e' il punto in cui si decide quali
/// traduttori esistono davvero.
/// </summary>
public sealed class RegistroCostruttori
{
    private readonly Dictionary<string, ProfiloEngineering> _profili = new(StringComparer.Ordinal);

    /// <summary>
    /// L'ordine e' quello in cui appaiono all'utente quando il gestore interroga
    /// il catalogo: Siemens resta il percorso più maturo e apre dunque l'elenco,
    /// seguito dai profili tecnici successivi.
    /// </summary>
    public static IReadOnlyList<ProfiloEngineering> Predefiniti => new ProfiloEngineering[]
    {
        new ProfiloSiemens(),
        new ProfiloRockwell(),
        new ProfiloSchneiderMachineExpert(),
        new ProfiloSchneiderControlExpert(),
        new ProfiloCodesys(),
        new ProfiloBeckhoff()
    };

    public RegistroCostruttori()
    {
        foreach (ProfiloEngineering profilo in Predefiniti)
            _profili[profilo.Id] = profilo;
    }

    public IReadOnlyList<ProfiloEngineering> Tutti => _profili.Values.ToArray();

    public ProfiloEngineering? Di(string? id) =>
        _profili.TryGetValue(Costruttori.Normalizza(id), out ProfiloEngineering? profilo) ? profilo : null;

    public void Registra(ProfiloEngineering profilo)
    {
        string id = Costruttori.Normalizza(profilo.Id);

        // Gli strumenti si chiamano <prefisso>_<azione>: due costruttori sullo stesso
        // prefisso avrebbero strumenti con lo stesso nome.
        bool collisione = _profili.Values.Any(p =>
            p.Id != id && string.Equals(p.PrefissoStrumenti, profilo.PrefissoStrumenti, StringComparison.OrdinalIgnoreCase));
        if (collisione)
            throw new ArgumentException(
                $"Il prefisso «{profilo.PrefissoStrumenti}» e' gia' di un altro costruttore: " +
                "gli strumenti avrebbero lo stesso nome.");

        _profili[id] = profilo;
    }
}
