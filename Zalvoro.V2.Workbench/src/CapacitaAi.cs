/*
 * Maps a model name to its effort levels: the recommended model gets five, "low" to "max"; any
 * other model gets null.
 */
using System.Collections.Generic;

namespace Zalvoro.V2.Local
{
    public static class CapacitaAi
    {
        public const string ModelloConsigliato = "gpt-6.1-sol";

        public static IReadOnlyList<string> SforziResponses(string modello)
        {
            return modello == ModelloConsigliato
                ? ["low", "medium", "high", "xhigh", "max"]
                : null;
        }
    }
}
