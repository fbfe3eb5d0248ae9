/*
 * Defines immutable positional records used as event payloads: one for a selected model intensity
 * and several for stages of a tool call. Every tool-call record carries a CallId, the common field
 * that can relate payloads of the same call.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvoro.V2.Core;

// ════════════════════════════════
//   Typed event payloads.
// ════════════════════════════════

public sealed record IntensitySelectedPayload(ModelIntensity Intensity, bool Applied, string Note);

public sealed record ToolCallRequestedPayload(
    string CallId, string ToolName, EffectClass Effect,
    string ArgumentsJson, string? TargetFingerprint);

/// <summary>
/// DecisoDa defaults to null, so callers may omit it.
/// </summary>
public sealed record AuthorizationPayload(
    string CallId, string ToolName, EffectClass Effect, string? TargetFingerprint,
    string Reason, string GrantId, string? DecisoDa = null);

/// <summary>
/// ConsumedGrantId holds a grant identifier, comparable with GrantId in AuthorizationPayload.
/// </summary>
public sealed record ToolCallStartedPayload(
    string CallId, string ToolName, EffectClass Effect, string ConsumedGrantId);

public sealed record ToolCallCompletedPayload(
    string CallId, string ToolName, string ResultJson, Provenance Provenance);

public sealed record ToolCallFailedPayload(string CallId, string ToolName, string Error);

public sealed record ToolCallIndeterminatePayload(
    string CallId, string ToolName, EffectClass Effect, string WhatToVerify);
