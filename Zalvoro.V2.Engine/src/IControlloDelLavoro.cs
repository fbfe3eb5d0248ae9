using Microsoft.Data.Sqlite;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Decide se un'iniziativa del programma può partire sul progetto aperto.
///
/// <b>Il problema che risolve:</b> <c>lock_acquire</c> si rifiutava su un progetto sbloccato, e
/// l'istruzione "NON sbloccare/bloccare da solo, quasi sempre serve solo a vedere o modificare" dava
/// il permesso permanente di bloccarlo — quindi sbloccarlo — per rispondere anche solo a "com'è fatto".
///
/// <b>Le due facce nel programma sono opposte per costruzione:</b>
///
///   l'assistente da qui può SOLO interrogare (<c>lock_status</c>) — non può né acquisire né cedere, e lo
///   imposta anche la prossima modifica di questa superficie;
///
///   l'utente è la fonte di legittimazione e decide da sé, e per la parte che deve fare lì dentro (correggere
///   un punto) il punto NON si adopera come chiave mentre questa inferenza è in corso — è il problema del
///   progetto HMI condiviso.
///
/// <b>Dove può bastare una sola mano.</b> L'automazione apre e chiude nella stessa riga di codice e nessuno
/// dentro può cambiare istruzioni a metà: lì un cartello libero è sufficiente, per la stessa ragione per cui
/// i PLC restano fuori dalla conoscenza collettiva. Non si copia questo nell'assistente, che ha una seconda
/// mano ed è la ragione dell'esistenza di tutta questa superficie.
/// </summary>
public interface IControlloDelLavoro
{
    /// <summary>
    /// Il testo da restituire a chi ha chiesto, o <c>null</c> se può procedere.
    /// </summary>
    string? Rifiuto(string projectId);
}
