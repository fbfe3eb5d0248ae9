using System.Collections.Generic;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Variabile di esplorazione di un'unità PLC.
/// </summary>
public sealed record VariabileImportabilePlc(
    string Simbolo,
    string Indirizzo,
    string Tipo,
    string Gruppo,
    string Commento,
    string Fonte);

/// <summary>
/// Un gruppo del progetto PLC con le sue variabili.
/// </summary>
public sealed record GruppoImportabilePlc(
    string Id,
    string Nome,
    string Fonte,
    IReadOnlyList<VariabileImportabilePlc> Variabili);

/// <summary>
/// Registrazione del monitor PLC.
/// </summary>
public sealed record EventoMonitorPlc(
    System.DateTimeOffset Istante,
    string Tipo,
    string? Bersaglio,
    string? Dettaglio,
    bool Riuscito);

/// <summary>
/// Esito di una scrittura richiesta dal Monitor PLC. <see cref="Indirizzo"/>
/// e <see cref="Tipo"/> riportano la destinazione tentata.
/// </summary>
public sealed record EsitoScritturaMonitorPlc(
    bool Accettata,
    bool ConfermataInRilettura,
    string Bersaglio,
    string Indirizzo,
    string Tipo,
    object? ValoreRichiesto,
    object? ValoreRiletto,
    string QualitaRilettura,
    System.DateTimeOffset IstanteInvio,
    string? Errore = null,
    string? Nota = null);
