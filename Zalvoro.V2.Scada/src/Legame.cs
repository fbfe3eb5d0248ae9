/*
 * Immutable record tying a binding to an object, port and tag, with options as raw JSON.
 */
namespace Zalvoro.V2.Scada;

public sealed record Legame(string BindingId, string ObjectId, string Porta, string TagId, string OpzioniJson);
