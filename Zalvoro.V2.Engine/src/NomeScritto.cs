/*
 * Checks that text names an enum member exactly, and lists an enum's names as quoted SQL values.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;
using Zalvoro.V2.Scada;

namespace Zalvoro.V2.Engine;

internal static class NomeScritto
{
    /// <summary>Nomi ammessi esattamente, maiuscole incluse: niente accettazione per minuscolo o ordinale.</summary>
    public static bool Conosciuto<T>(string testo, out T valore) where T : struct, Enum
    {
        valore = default;
        // The letter check refuses numeric text such as "1", which TryParse would accept, and
        // IsDefined refuses parsed values that are not declared members.
        return !string.IsNullOrEmpty(testo)
            && char.IsAsciiLetter(testo[0])
            && Enum.TryParse<T>(testo, out valore)
            && Enum.IsDefined(valore);
    }

    public static string ElencoSql<T>() where T : struct, Enum
        => string.Join(",", Enum.GetNames<T>().Select(n => "'" + n + "'"));
}
