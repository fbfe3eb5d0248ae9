namespace Zalvoro.V2.Tools;

// Esito della ricerca del ponte verso l'ambiente: se è pronto, dove sta, quali versioni
// offre e, se non è pronto, perché.
public sealed record EsitoPonte(bool Pronto, string PercorsoPonte, IReadOnlyList<string> Versioni, string Motivo);
