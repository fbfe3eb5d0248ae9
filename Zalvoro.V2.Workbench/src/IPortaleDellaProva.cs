/*
 * Declares a remote portal at an address, with two asynchronous licence calls returning
 * RispostaDelPortale.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

public interface IPortaleDellaProva
{
    string Indirizzo { get; }
    Task<RispostaDelPortale> OraAsync(string licenza, string nonce, CancellationToken ct);
    Task<RispostaDelPortale> LegaAsync(string licenza, string improntaProgetto, CancellationToken ct);
}
