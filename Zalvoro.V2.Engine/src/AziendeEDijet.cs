/*
 * Contracts consulted around work and billing: a yes-or-no with reason for consumption, a refusal
 * text or null per project, and a charge written inside the caller's transaction.
 */
using Microsoft.Data.Sqlite;

namespace Zalvoro.V2.Engine;

public interface IControlloConsumo
{
    (bool PuoProcedere, string Motivo) PuoProcedere();
}

public interface IControlloDelLavoro
{
    /// <summary>Il motivo per cui un nuovo lavoro non si deve mettere in moto, o null se si può.</summary>
    string? Rifiuto(string projectId);
}

/// <summary>
/// L'addebito di un consumo, scritto dentro la transazione che gli viene data.
/// </summary>
public interface IAddebitoConsumo
{
    void Addebita(SqliteConnection cn, SqliteTransaction tx, ConsumoDaAddebitare consumo);
}
