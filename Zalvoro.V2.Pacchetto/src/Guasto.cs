namespace Zalvoro.V2.Pacchetto;

/// <summary>Un motivo per cui il pacchetto non si può usare: il file o il campo, e il perché.</summary>
public sealed record Guasto(string Campo, string Motivo);
