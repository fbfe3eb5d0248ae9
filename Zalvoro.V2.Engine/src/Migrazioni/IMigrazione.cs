using Microsoft.Data.Sqlite;

namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Uno scatto singolo dello schema del database.
///
/// ### Perché delle classi e non un file di testo accanto
///
/// Le migrazioni col <c>ALTER TABLE</c> non possono stare in <c>CREATE TABLE IF
/// NOT EXISTS</c>: se la tabella c'è già, non riesegue il blocco e le colonne
/// nuove restano assenti. E un file aggiunto a posteriori nella stessa cartella non
/// verrebbe nemmeno visto: le embedded resource si assemblano al build, non al
/// cambio di directory. Tre guai per un solo passo — `ADD COLUMN` non di default,
/// non rieseguibile su un database a cui i passi vengono poi riportati — e un solo
/// modo di non vederne nessuno: tenere le migrazioni nel codice, in un ordine che
/// <b>mai si riordina e mai si riusa un numero</b>.
/// </summary>
public interface IMigrazione
{
    /// <summary>Posizione nell'ordine. Numeri pieni 1,2,3…, senza buchi.</summary>
    int Numero { get; }

    string Nome { get; }

    /// <summary>
    /// Lo script che porta lo schema dalla versione precedente a questa.
    ///
    /// La connessione è aperta e in transazione: niente di ciò che si scrive qui è
    /// pubblicato se la migrazione non arriva in fondo. Solo lo schema.
    /// </summary>
    void Applica(SqliteConnection cn, SqliteTransaction tx);
}
