/*
 * An exception type whose message is the given question text.
 */
namespace Zalvoro.V2.Local;

public sealed class ConfermaRichiesta(string domanda) : Exception(domanda);
