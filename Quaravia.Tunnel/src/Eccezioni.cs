namespace Quaravia.Tunnel;

/// <summary>Una scheda di rete (TAP, Npcap) che non si apre, non risponde o e' chiusa.</summary>
public sealed class SchedaException(string messaggio) : Exception(messaggio);

/// <summary>Un messaggio del canale cifrato che non si decifra: alterato, ripetuto, tolto o fuori ordine.</summary>
public sealed class CanaleCompromessoException(string messaggio) : Exception(messaggio);

/// <summary>La scheda dell'impianto non ha preso la trama: questa e' persa, la rete resta aperta.</summary>
public sealed class TramaNonUscitaException(string messaggio) : Exception(messaggio);

/// <summary>La postazione non apre il modo «Rete» al tecnico.</summary>
public sealed class ReteNegataException(string messaggio) : Exception(messaggio);
