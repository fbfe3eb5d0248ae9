using System.Collections;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Una lista in sola lettura che si confronta per contenuto: due record che la portano sono uguali
/// quando hanno gli stessi elementi nello stesso ordine. La copia degli elementi è fatta alla
/// costruzione, così chi aveva la lista di partenza non la cambia più da fuori.
/// </summary>
public sealed class ListaImmutabile<T> : IReadOnlyList<T>, IEquatable<ListaImmutabile<T>>
{
    private readonly T[] elementi;

    public ListaImmutabile(IEnumerable<T> elementi) => this.elementi = elementi.ToArray();

    public T this[int index] => elementi[index];

    public int Count => elementi.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)elementi).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => elementi.GetEnumerator();

    public bool Equals(ListaImmutabile<T>? altra) => altra is not null && elementi.SequenceEqual(altra.elementi);

    public override bool Equals(object? obj) => obj is ListaImmutabile<T> altra && Equals(altra);

    public override int GetHashCode()
    {
        var h = new HashCode();
        foreach (var e in elementi) h.Add(e);
        return h.ToHashCode();
    }
}
