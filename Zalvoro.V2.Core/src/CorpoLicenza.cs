using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvoro.V2.Core;

/// <summary>
/// Il corpo della LICENZA: chi la intesta, la macchina a cui è legata, le postazioni,
/// le date, i moduli, l'edizione e i tetti.
/// </summary>
public sealed record CorpoLicenza(
    string LicenzaId,
    string AttivazioneId,
    string Prodotto,
    string ContoId,
    string Intestatario,
    string Impronta,
    int Postazioni,
    DateTimeOffset EmessaIl,
    DateTimeOffset AttivataIl,
    DateTimeOffset? ScadeIl,
    int TolleranzaGiorni,
    IReadOnlyList<string> Moduli,
    // true solo per la licenza di PROVA.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool Prova = false,
    // Tetto dei PROGETTI legato alla licenza.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int LimiteProgetti = 0,
    // L'impronta CON PROGETTO della licenza firmata, facoltativa: i documenti emessi
    // prima che esistesse restano letti.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ImprontaProgetto = null,
    // "touch" oppure "scatola". Le licenze scritte prima non ce l'hanno.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Edizione = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int LimitePlc = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int LimiteTag = 0)
{
    /// <summary>True se il documento è dichiarato come edizione touch.</summary>
    [JsonIgnore]
    public bool Touch =>
        string.Equals(Edizione, "touch", StringComparison.Ordinal);

    /// <summary>True se il documento è dichiarato come scatola.</summary>
    [JsonIgnore]
    public bool Scatola =>
        string.Equals(Edizione, "scatola", StringComparison.Ordinal);
}
