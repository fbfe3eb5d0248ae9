/*
 * Data types for opening a conversation: a SessioneAgente together with its list of
 * TurnoRegistrato in Sospesi, and the error raised when a question belongs to another commessa.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Codex;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

public sealed record AperturaConversazione(
    SessioneAgente Sessione,
    IReadOnlyList<TurnoRegistrato> Sospesi);

/// <summary>Fatta su una commessa, chiesta mentre un'altra è aperta: non arriva alla macchina.</summary>
public sealed class DomandaDiUnAltraCommessaException : Exception
{
    public DomandaDiUnAltraCommessaException(string messaggio) : base(messaggio) { }
}
