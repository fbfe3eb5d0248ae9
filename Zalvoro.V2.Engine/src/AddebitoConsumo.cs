using Microsoft.Data.Sqlite;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Contratto tra chi consuma e l'economia. Non conosce l'ammissione, l'automazione, i partecipanti: conosce i
/// consumi e basta.
///
/// ### Perché è qui e non nell'ammissione
///
/// l'attribuzione era scritta dentro l'ammissione e dentro l'automazione: il giorno in cui una terza
/// superficie ha scritto sul conto, si sarebbe saputo dedurre l'autore dalla tabella in modo soltanto
/// fragile, come il tempo fatturabile. Col contratto si scrive UNA volta — nel punto
/// migliore, ovvero nell'economia, che è l'unica a sapere che sta assegnando o revocando — e ogni nuova
/// superficie ne eredita la documentazione.
///
/// ### Firma a due mani
///
/// Gli argomenti sciolti — identificativo, progetto, crediti — sono esattamente la disciplina a cui i verbi
/// qui sotto ricorrono per attribuire il consumo. Tre parametri di seguito hanno la forma «piccolo elenco di
/// cose che stanno insieme», che è esattamente la battaglia persa con il tempo fatturabile. Esiste anche il
/// caso, vero in quella superficie, di un contesto (<c>TempoOperazione.PerAgente</c>) che NON è derivabile
/// dall'utente: chi programma un agente può non esserne il proprietario, ed è proprio il caso di distinguerli.
/// Questo caso qui non c'è — il contesto è sempre l'utente che apre la sessione — e per questo la firma lo
/// lascia indietro.
/// </summary>
public interface IAddebitoConsumo
{
    /// <summary>
    /// Scrive il consumo sul conto. Va chiamato dentro la stessa transazione che registra il consumo stesso: se
    /// l'addebito fallisce la chiamata che ha prodotto non è mai avvenuta.
    /// </summary>
    void Addebita(SqliteConnection cn, SqliteTransaction tx, ConsumoDaAddebitare consumo);
}

public interface IControlloConsumo
{
    /// <summary>
    /// Finestra a impegno limitato sui provider che consumano crediti.
    ///
    /// È un secondo livello deliberatamente più fine del blocco automatico: quello copre
    /// crediti finiti, gli abbonamenti a tempo sono illimitati e non lo toccherebbero mai
    /// — ed è proprio per questo che lo stesso limite che a settimana si notava appena fa
    /// evaporare un acquisto da 40.000 crediti in mezza mattinata.
    ///
    /// <c>PuoProcedere</c> è <c>false</c> oltre il massimale: la chiamata non parte nemmeno.
    /// Gira prima ancora di cercare chi chiede il denaro, per la stessa ragione del blocco automatico —
    /// una risposta mille a mille non deve coinvolgere terzi.
    /// </summary>
    (bool PuoProcedere, string Motivo) PuoProcedere();
}
