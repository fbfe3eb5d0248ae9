using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core.Abstractions;
using static System.Convert;

namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>Una migrazione nota in fase di compilazione: numero e sostanza non cambiano mai.</summary>
public abstract class MigrazioneSql : IMigrazione
{
    public abstract int Numero { get; }
    public abstract string Nome { get; }
    protected abstract string Sql { get; }

    public string Impronta =>
        ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Sql))).ToLowerInvariant();

    public void Applica(SqliteConnection cn, SqliteTransaction tx)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = Sql;
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// Base dello SCADA nel database del progetto. Pagine, tag, allarmi, maschere, formule e
/// ricette restano DATI vincolati a documenti: contenuti non fidati finiscono in un campo,
/// leggibili come tali, non diventano codice.
/// </summary>
public sealed class M020BaseScada : MigrazioneSql
{
    public override int Numero => 20;
    public override string Nome => "base dello SCADA: tema, menu, ricette e storico";

    protected override string Sql => """
    CREATE TABLE IF NOT EXISTS scada_documenti (
        project_id    TEXT NOT NULL,
        genere        TEXT NOT NULL,
        chiave        TEXT NOT NULL,
        json          TEXT NOT NULL,
        revisione     TEXT NOT NULL,
        aggiornato_il TEXT NOT NULL,
        PRIMARY KEY (project_id, genere, chiave));
    """;
}
