using System.Collections.Generic;
using System.Linq;

namespace Zalvoro.V2.Scada
{
    /// <summary>
    /// Una porta di un simbolo: il segnale che il simbolo si aspetta, se
    /// l'operatore lo puo' scrivere e se deve per forza essere collegato.
    /// </summary>
    public sealed record Porta(
        string            Nome,
        TipoPorta         Attesa,
        bool              Scrivibile,
        bool              Obbligatoria,
        string            ACosaServe);

    /// <summary>
    /// Un simbolo disegnabile sulla pagina, con le sue
    /// <paramref name="Porte"/> e il profilo visuale con cui si colora.
    /// </summary>
    public sealed record Simbolo(
        string                Genere,
        int                   Versione,
        IReadOnlyList<Porta>  Porte,
        string                ACosaServe,
        ProfiloVisuale        Profilo = ProfiloVisuale.Attuatore)
    {
        public Porta? Porta(string nome) =>
            Porte.FirstOrDefault(p => string.Equals(p.Nome, nome, System.StringComparison.OrdinalIgnoreCase));
    }
}
