/*
 * Sets the caps on a run's spending: tokens, optional cost, wall-clock time, consecutive tool
 * failures and steps without progress.
 */
namespace Zalvoro.V2.Core;

public sealed record BudgetLimits(
    long MaxTokens,
    decimal? MaxCost,
    TimeSpan MaxWallClock,
    int MaxConsecutiveToolFailures,
    int MaxStepsWithoutProgress)
{
    /// <summary>
    /// A null MaxCost leaves the cost uncapped.
    /// </summary>
    public static BudgetLimits Default => new(
        MaxTokens: 400_000,
        MaxCost: null,
        MaxWallClock: TimeSpan.FromHours(2),
        MaxConsecutiveToolFailures: 4,
        MaxStepsWithoutProgress: 12);
}
