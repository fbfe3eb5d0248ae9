using System.Collections.Generic;

namespace Zalvoro.V2.Tools;

/// <summary>Un membro di un'interfaccia di un data block, con le sue ritenzioni.</summary>
/// <param name="Percorso">Percorso del membro (es. <c>Velocita.SpVelocita</c>).</param>
/// <param name="Tipo">Tipo del membro (es. Real).</param>
/// <param name="ValoreAvvio">Valore di avvio, se presente.</param>
/// <param name="Ritenzione">Modalità di ritenzione, se presente.</param>
/// <param name="Commento">Commento, se presente.</param>
public sealed record MembroDbEstratto(string Percorso, string Tipo, string ValoreAvvio,
                                      string Ritenzione, string Commento);

/// <summary>Un riferimento a simbolo usato in una riga di una rete.</summary>
/// <param name="Blocco">Blocco in cui si trova la riga.</param>
/// <param name="Linguaggio">Linguaggio del blocco.</param>
/// <param name="NumeroRete">Numero della rete.</param>
/// <param name="Riga">Numero di riga all'interno della rete.</param>
/// <param name="Simbolo">Simbolo.</param>
/// <param name="Negato">Vero se il simbolo è usato negato.</param>
/// <param name="ContestoBersaglio">Bersaglio di un'assegnazione, oppure nullo.</param>
public sealed record ContattoUsatoPlc(string Blocco, string Linguaggio, int NumeroRete,
                                      int Riga, string Simbolo, bool Negato,
                                      string ContestoBersaglio);

/// <summary>Una chiamata a blocco funzionale in una rete, con i parametri associati.</summary>
/// <param name="NomeBlocco">Nome del blocco chiamato (es. SpVelocita).</param>
/// <param name="TipoBlocco">Tipo del blocco (es. FC_UtSpVelocita).</param>
/// <param name="Istanza">Nome dell'istanza.</param>
/// <param name="Parametri">Parametri nome → variabile.</param>
public sealed record ChiamataReteEstratta(string NomeBlocco, string TipoBlocco,
                                          string Istanza,
                                          IReadOnlyDictionary<string, string> Parametri);

/// <summary>Una rete di un blocco.</summary>
/// <param name="Numero">Numero della rete.</param>
/// <param name="Titolo">Titolo della rete.</param>
/// <param name="Commento">Commento della rete.</param>
/// <param name="Linguaggio">Linguaggio del blocco (LAD oppure SCL).</param>
/// <param name="Catene">Catene logiche estratte.</param>
/// <param name="Contatti">Contatti letti dal codice, con la relativa negazione.</param>
/// <param name="Chiamate">Blocchi funzionali chiamati nella rete.</param>
/// <param name="RigheScl">Righe SCL della rete.</param>
public sealed record ReteBloccoEstratta(int Numero, string Titolo, string Commento,
                                        string Linguaggio,
                                        IReadOnlyList<CatenaLogicaEstratta> Catene,
                                        IReadOnlyList<ContattoUsatoPlc> Contatti,
                                        IReadOnlyList<ChiamataReteEstratta> Chiamate,
                                        IReadOnlyList<string> RigheScl);
