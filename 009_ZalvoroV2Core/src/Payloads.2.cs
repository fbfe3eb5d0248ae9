using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvoro.V2.Core;

/// <summary>Opzioni JSON canoniche V2: camelCase, enum come stringhe.</summary>
public static class JsonOpts
{
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };
    public static readonly JsonSerializerOptions Pretty = new(Default) { WriteIndented = true };
}

public sealed record UserMessagePayload(string Text);
public sealed record ErroreAgentePayload(string Turno, string Messaggio, string? Dettaglio);
public sealed record EsitoTurnoAgentePayload(string Turno, EsitoTurno Esito, string? Dettaglio);
public sealed record ConfermaAutomaticaPayload(string Turno, string Motivo);
public sealed record SkillUsataPayload(string Skill);

public sealed record AssistantMessagePayload(
    string Text,
    string Provider,
    string Model,
    ModelIntensity? Intensity = null,
    string? ReasoningJson = null,
    string? Fase = null,
    string? Item = null,
    string? Turno = null);

/// <summary>
/// Attività in corso di un agente, con il piano del turno e gli agenti
/// che vi hanno partecipato.
/// </summary>
public sealed record AttivitaAgentePayload(
    string Tipo,
    string Item,
    string Turno,
    string Testo,
    string Stato,
    DateTimeOffset Quando,
    IReadOnlyList<PassoPianoAgente>? Piano = null,
    IReadOnlyList<string>? Agenti = null);
