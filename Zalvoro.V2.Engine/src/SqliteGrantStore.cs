using System;
using System.Collections.Generic;

using Microsoft.Data.Sqlite;

using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

public sealed record EsitoPrenotazione(bool Ok, string Id, string Motivo);

/// <summary>
/// Il registro dei permessi. Un permesso si dà per un tempo preciso: la
/// scadenza (<c>expires_at</c>) si salva con il permesso, e il controllo su
/// <c>ExpiresAt</c> lo fa <c>AuthorizationGrant.IsUsable</c>.
/// </summary>
public sealed class SqliteGrantStore : IGrantStore
{
    private readonly ZalvoroStore Store;
    public SqliteGrantStore(ZalvoroStore store) { Store = store; }

    private SqliteConnection Cn => Store.Connection;

    public AuthorizationGrant Add(AuthorizationGrant g)
    {
        lock (Store.Gate)
        {
            using var t = Store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = t;
            cmd.CommandText = """
                INSERT INTO grants (grant_id,project_id,effect,target_fingerprint,single_use,consumed,granted_by,granted_at,expires_at,revoked_reason,ambito_json)
                VALUES ($i,$p,$e,$f,$s,$c,$b,$a,$x,$r,$m);
                """;
            cmd.Parameters.AddWithValue("$i", g.GrantId);
            cmd.Parameters.AddWithValue("$p", g.ProjectId);
            cmd.Parameters.AddWithValue("$e", (int)g.Effect);
            cmd.Parameters.AddWithValue("$f", (object?)g.TargetFingerprint ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$s", g.SingleUse ? 1 : 0);
            cmd.Parameters.AddWithValue("$c", g.Consumed ? 1 : 0);
            cmd.Parameters.AddWithValue("$b", g.GrantedBy);
            cmd.Parameters.AddWithValue("$a", g.GrantedAt.ToString("O"));
            cmd.Parameters.AddWithValue("$x", (object?)g.ExpiresAt is null ? DBNull.Value : g.ExpiresAt.Value.ToString("O"));
            cmd.Parameters.AddWithValue("$r", (object?)g.RevokedReason ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$m", g.Ambito is null ? "" : g.Ambito.Json());
            cmd.ExecuteNonQuery();
            t.Commit();
        }
        return g;
    }

    /// <summary>
    /// Cerca un'autorizzazione ancora in forza per quell'operazione.
    ///
    /// 1. Si guardano le candidate dalla più recente per data di concessione.
    ///
    /// 2. Si continua a cercare finché non se ne trova una davvero in forza, non
    ///    ci si ferma alla prima. Tornare appena trovata una scaduta significherebbe
    ///    arrendersi su un permesso che esiste e vale.
    /// </summary>
    public AuthorizationGrant? FindUsable(string projectId, EffectClass effect,
        string? fingerprint, DateTimeOffset now)
    {
        lock (Store.Gate)
        {
            using var cmd = Cn.CreateCommand();
            cmd.CommandText = """
                SELECT grant_id,project_id,effect,target_fingerprint,single_use,consumed,granted_by,granted_at,expires_at,revoked_reason,ambito_json
                FROM grants
                WHERE project_id=$p AND effect=$e AND consumed=0 AND revoked_reason IS NULL
                  AND (target_fingerprint IS $f OR target_fingerprint=$f)
                ORDER BY granted_at DESC;
                """;
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$e", (int)effect);
            cmd.Parameters.AddWithValue("$f", (object?)fingerprint ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var g = Read(r);
                if (g.IsUsable(now)) return g;
            }
            return null;
        }
    }

    public bool Consume(string grantId)
    {
        lock (Store.Gate)
        {
            using var t = Store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = t;
            cmd.CommandText = "UPDATE grants SET consumed=1 WHERE grant_id=$i AND consumed=0 AND single_use=1;";
            cmd.Parameters.AddWithValue("$i", grantId);
            var n = cmd.ExecuteNonQuery();
            t.Commit();
            return n == 1; // consumazione esclusiva
        }
    }

    public void Revoke(string grantId, string reason)
    {
        lock (Store.Gate)
        {
            using var t = Store.Begin();
            using var cmd = Cn.CreateCommand();
            cmd.Transaction = t;
            cmd.CommandText = "UPDATE grants SET revoked_reason=$r WHERE grant_id=$i;";
            cmd.Parameters.AddWithValue("$r", reason);
            cmd.Parameters.AddWithValue("$i", grantId);
            cmd.ExecuteNonQuery();
            t.Commit();
        }
    }

    public IReadOnlyList<AuthorizationGrant> ForProject(string projectId)
    {
        lock (Store.Gate)
        {
            var list = new List<AuthorizationGrant>();
            using var cmd = Cn.CreateCommand();
            cmd.CommandText = """
                SELECT grant_id,project_id,effect,target_fingerprint,single_use,consumed,granted_by,granted_at,expires_at,revoked_reason,ambito_json
                FROM grants WHERE project_id=$p ORDER BY granted_at DESC;
                """;
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(Read(r));
            return list;
        }
    }

    private static AuthorizationGrant Read(SqliteDataReader r) => new(
        GrantId: r.GetString(0),
        ProjectId: r.GetString(1),
        Effect: (EffectClass)r.GetInt32(2),
        TargetFingerprint: r.IsDBNull(3) ? null : r.GetString(3),
        SingleUse: r.GetInt32(4) == 1,
        Consumed: r.GetInt32(5) == 1,
        GrantedBy: r.GetString(6),
        GrantedAt: DateTimeOffset.Parse(r.GetString(7)),
        ExpiresAt: r.IsDBNull(8) ? null : DateTimeOffset.Parse(r.GetString(8)),
        RevokedReason: r.IsDBNull(9) ? null : r.GetString(9),
        Ambito: r.FieldCount > 10 && !r.IsDBNull(10) ? AmbitoPermesso.Leggi(r.GetString(10)) : null);

    /// <summary>
    /// Cerca un'autorizzazione che copra qui e ora QUESTA specifica richiesta.
    ///
    /// <see cref="FindUsable"/> dice se un permesso esiste e vale. Questo dice
    /// di più: se la richiesta che l'agente fa rientra dentro il perimetro che
    /// l'umano ha messo su quel permesso. Quando nessun permesso basta, la
    /// motivazione dice perché ciascuno non è bastato.
    /// </summary>
    public (AuthorizationGrant? Permesso, string Nominato) TrovaCheCopre(
        string projectId, EffectClass effect, string? fingerprint, string nomeStrumento,
        IReadOnlyDictionary<string, string>? attributi, DateTimeOffset now)
    {
        lock (Store.Gate)
        {
            // Stessa ricerca di FindUsable, ma si guardano tutti i candidati: non
            // basta il primo, perché potrebbero essercene più d'uno con perimetri
            // diversi. Fermarsi al primo significherebbe rifiutare una richiesta
            // che un permesso diverso avrebbe coperto.
            using var cmd = Cn.CreateCommand();
            cmd.CommandText = """
                SELECT grant_id,project_id,effect,target_fingerprint,single_use,consumed,granted_by,granted_at,expires_at,revoked_reason,ambito_json
                FROM grants
                WHERE project_id=$p AND effect=$e AND consumed=0 AND revoked_reason IS NULL
                  AND (target_fingerprint IS $f OR target_fingerprint=$f)
                ORDER BY granted_at DESC;
                """;
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$e", (int)effect);
            cmd.Parameters.AddWithValue("$f", (object?)fingerprint ?? DBNull.Value);

            var motivi = new List<string>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var g = Read(r);
                if (!g.IsUsable(now))
                {
                    motivi.Add($"il permesso {g.GrantId} non e' piu' utilizzabile (scaduto, consumato o revocato)");
                    continue;
                }
                var (ok, motivo) = g.Delimitazione.Copre(nomeStrumento, attributi);
                if (ok) return (g, "");
                motivi.Add($"il permesso {g.GrantId} non copre questa operazione: {motivo}");
            }
            return (null, motivi.Count == 0
                ? ""
                : string.Join("; ", motivi));
        }
    }
}
