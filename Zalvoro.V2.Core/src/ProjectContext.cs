namespace Zalvoro.V2.Core;

/// <summary>Quanto l'ambiente di engineering di un costruttore è stato provato.</summary>
public enum StatoAmbienteEngineering { ProvatoConIde, ImplementatoNonProvatoConIde, SoloProfilo }

/// <summary>Il profilo di un costruttore e del suo ambiente di engineering.</summary>
public interface IProfiloCostruttore
{
    string Id { get; }
    string Nome { get; }
    string Ambiente { get; }
    string PrefissoStrumenti { get; }
    string Unita { get; }
    string UnitaPlurale { get; }
    StatoAmbienteEngineering Stato { get; }
    string NotaSulloStato { get; }
    IReadOnlyList<string> Estensioni { get; }
    long LimiteSorgenteByte { get; }
    (bool Possibile, string Motivo) PuoCompilare(string versioneProgetto);
    (bool Ammessa, string Motivo) AmmetteInBottega(string nome, string tipo, bool dichiarataDiSicurezza);
    IReadOnlyList<string> OperazioniDiBottega { get; }
    string IstruzioniDelGiro { get; }
}
