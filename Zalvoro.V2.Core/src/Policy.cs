/*
 * Records for model pricing and budget checks. ModelRate holds input and output prices per
 * million, with currency, source and effective date. BudgetCheck says whether the next round may
 * proceed.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvoro.V2.Core;

public sealed record ModelRate(decimal InputPerMillion, decimal OutputPerMillion, string Currency, string Source, DateOnly EffectiveFrom);

/// <summary>Permesso del prossimo giro: se no, perché no.</summary>
public sealed record BudgetCheck(bool CanProceed, StopReason Reason, string Detail)
{
    /// <summary>
    /// Shared "proceed" value, with StopReason.None and an empty detail.
    /// </summary>
    public static readonly BudgetCheck Ok = new(true, StopReason.None, "");
}
