/*
 * Two exception types that carry only a message; the first reports malformed protocol input, such
 * as a too-short message or an empty consent.
 */
namespace Quaravia.Tunnel;

public sealed class ProtocolloViolatoException : Exception {
	public ProtocolloViolatoException(string messaggio) : base(messaggio) { }
}

public sealed class PonteException : Exception {
	public PonteException(string messaggio) : base(messaggio) { }
}
