using System.Collections.Generic;

namespace Zalvoro.V2.Sorgenti
{
    /// <summary>
    /// Il lettore dei sorgenti di un costruttore: quali unita' dichiara un testo e che cosa non va
    /// nella sua forma prima dell'import.
    /// </summary>
    public interface ILettoreSorgente
    {
        /// <summary>Il nome del formato, per i messaggi.</summary>
        string Formato { get; }

        /// <summary>Le unita' dichiarate nel testo, nell'ordine in cui compaiono.</summary>
        IReadOnlyList<Dichiarazione> Dichiarazioni(string testo);

        /// <summary>I problemi di forma del testo; nessuno se il sorgente puo' andare all'import.</summary>
        IReadOnlyList<string> Osservazioni(string testo);
    }
}
