namespace Zalvoro.V2.Core;

/// <summary>
/// Cosa segna il registro quando riprende il ragionamento interrotto.
/// </summary>
public sealed record TaskResumedPayload(string Detail);
