namespace Zalvoro.V2.Core;

/// <summary>Comando, argomenti e ambiente con cui avviare gli strumenti di una sessione.</summary>
public sealed record StrumentiPerSessione(string Comando, IReadOnlyList<string> Argomenti, IReadOnlyDictionary<string, string> Ambiente);
