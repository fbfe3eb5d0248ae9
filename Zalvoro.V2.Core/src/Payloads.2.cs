using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvoro.V2.Core;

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
