/*
 * Immutable records for one drawn object and the readings of its ports, for serialising with
 * System.Text.Json.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zalvoro.V2.Scada;

/// <summary>
/// The converter writes Stato in JSON as its enum member name rather than as a number.
/// </summary>
public sealed record ValorePorta(string Porta, string Tag, string Tipo, string Valore, string Unita, [property: JsonConverter(typeof(JsonStringEnumConverter))] Stato Stato, string Colore, string Perche, bool Simulato, double EtaSecondi);
public sealed record OggettoReso(string ObjectId, string Simbolo, int X, int Y, int Larghezza, int Altezza, string Etichetta, string EtichettaChiave, bool EtichettaMancante, IReadOnlyList<ValorePorta> Valori);
