using System.Buffers.Binary;
using System.Text;

namespace Quaravia.Tunnel;

/// <summary>Un messaggio del protocollo: tipo, numero di flusso e corpo.</summary>
public readonly record struct Messaggio(TipoMessaggio Tipo, uint Flusso, ReadOnlyMemory<byte> Corpo) {

	/// <summary>La dimensione dell'intestazione, tipo e numero di flusso.</summary>
	public const int Intestazione = 5;

	/// <summary>Il massimo di byte di dati in un messaggio.</summary>
	public const int MassimoDati = 32 * 1024;

	/// <summary>Serializza il messaggio nella sua testata e nei dati.</summary>
	public byte[] Codifica() {
		var b = new byte[Intestazione + Corpo.Length];
		b[0] = (byte) Tipo;
		BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(1), Flusso);
		Corpo.Span.CopyTo(b.AsSpan(Intestazione));
		return b;
	}

	/// <summary>Legge un messaggio da un array di byte.</summary>
	public static Messaggio Decodifica(byte[] b) {
		if (b.Length < Intestazione) throw new ProtocolloViolatoException("messaggio piu' corto dell'intestazione");
		return new Messaggio((TipoMessaggio) b[0], BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(1)), b.AsMemory(Intestazione));
	}

	/// <summary>I dati come testo UTF-8.</summary>
	public string Testo => Encoding.UTF8.GetString(Corpo.Span);

	public static Messaggio ConTesto(TipoMessaggio tipo, uint flusso, string testo) =>
		new(tipo, flusso, Encoding.UTF8.GetBytes(testo));

	/// <summary>Un'Apri verso il bersaglio di indice dato: il corpo è l'indice
	/// in due byte big-endian.</summary>
	public static Messaggio ApriVerso(uint flusso, int indiceBersaglio) {
		var b = new byte[2];
		BinaryPrimitives.WriteUInt16BigEndian(b, checked((ushort) indiceBersaglio));
		return new Messaggio(TipoMessaggio.Apri, flusso, b);
	}

	/// <summary>L'indice del bersaglio in un'Apri di apertura diretta; -1 se il
	/// corpo non ha la misura di un indice (2 byte).</summary>
	public int IndiceBersaglio => Corpo.Length == 2 ? BinaryPrimitives.ReadUInt16BigEndian(Corpo.Span) : -1;

}
