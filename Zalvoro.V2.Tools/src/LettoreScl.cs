using Zalvoro.V2.Sorgenti;

namespace Zalvoro.V2.Tools;

/// <summary>Il lettore dei sorgenti SCL di TIA Portal, per Zalvoro (<see cref="ILettoreSorgente"/>).</summary>
public sealed class LettoreScl : ILettoreSorgente
{
    public string Formato => "SCL (TIA Portal)";

    public IReadOnlyList<Dichiarazione> Dichiarazioni(string testo) =>
        SorgenteScl.Dichiarazioni(Lettura.Righe(testo))
            .Select(d => new Dichiarazione(d.Tipo, d.Nome, d.Riga, "SCL", false)).ToList();

    /// <summary>Nessun blocco o più di un blocco nello stesso file fa dire qualcosa; un blocco solo non dà osservazioni.</summary>
    public IReadOnlyList<string> Osservazioni(string testo)
    {
        IReadOnlyList<Dichiarazione> dichiarate = Dichiarazioni(testo);
        return dichiarate.Count switch
        {
            0 => ["nessuna intestazione FUNCTION_BLOCK, FUNCTION, ORGANIZATION_BLOCK, DATA_BLOCK o TYPE trovata"],
            > 1 => [$"{dichiarate.Count} blocchi dichiarati nello stesso file: l'import ne accetta uno solo per file"],
            _ => []
        };
    }
}
