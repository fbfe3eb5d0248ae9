/*
 * Keeps the running spend, with reserved tokens counted in TokensCommitted beside those already
 * spent.
 */
namespace Zalvoro.V2.Core;

public sealed record BudgetState(
    long TokensSpent,
    decimal CostSpent,
    long TokensReserved,
    decimal CostReserved,
    bool CostMeasured)
{
    /// <summary>
    /// Starts at zero, with cost marked as measured.
    /// </summary>
    public static BudgetState Empty => new(0, 0m, 0, 0m, CostMeasured: true);

    public long TokensCommitted => TokensSpent + TokensReserved;
}
