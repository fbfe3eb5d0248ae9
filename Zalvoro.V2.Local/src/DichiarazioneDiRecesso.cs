namespace Zalvoro.V2.Local;

/// <summary>La dichiarazione di recesso: il nome e la conferma.</summary>
public sealed record DichiarazioneDiRecesso(string Nome, bool Conferma);
