/*
 * Stores memory entries in a SQLite "memory" table and reads back the live ones, meaning rows
 * whose superseded_by is null. Put runs a supersede update and then an upsert in one transaction,
 * so a new entry and the retirement of its predecessor are saved or lost together. The read
 * queries select the same eleven columns in the same order and map each row through Read.
 * Timestamps are stored as round-trip "O" strings and provenance as JSON, and Read parses both
 * back. Every method holds _store.Gate, so calls on the shared connection run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Durable MemoryStore: scope + provenance + supersession preserved in SQLite.</summary>
public sealed class SqliteMemoryStore : IMemoryStore
{
    private readonly ZalvoroStore _store;
    public SqliteMemoryStore(ZalvoroStore store) { _store = store; }
    private SqliteConnection Cn => _store.Connection;

    public MemoryEntry Put(MemoryEntry e)
    {
        // Validation runs before the lock and transaction are taken, so input is checked before
        // any database work starts.
        e.Validate();
        lock (_store.Gate)
        {
            using var tr = _store.Begin();
            // Supersede any live entry with the same logical key in the same scope+tenant+user+project.
            using (var up = Cn.CreateCommand())
            {
                up.Transaction = tr;
                // COALESCE lets a null user or project match a stored null, since NULL=NULL is not
                // true in SQL. entry_id<>$new stops an entry that is put again from superseding
                // itself. Example: live entry A has key "tone" and no user, and putting B with the
                // same scope, tenant, key and no user sets A.superseded_by to B's id.
                up.CommandText = @"UPDATE memory SET superseded_by=$new, updated_at=$ua
WHERE superseded_by IS NULL AND entry_id<>$new
  AND scope=$s AND tenant_id=$t AND key=$k
  AND COALESCE(user_id,'')=COALESCE($u,'') AND COALESCE(project_id,'')=COALESCE($p,'');";
                up.Parameters.AddWithValue("$new", e.EntryId);
                up.Parameters.AddWithValue("$ua", e.UpdatedAt.ToString("O"));
                up.Parameters.AddWithValue("$s", e.Scope.ToString());
                up.Parameters.AddWithValue("$t", e.TenantId);
                up.Parameters.AddWithValue("$k", e.Key);
                up.Parameters.AddWithValue("$u", (object?)e.UserId ?? DBNull.Value);
                up.Parameters.AddWithValue("$p", (object?)e.ProjectId ?? DBNull.Value);
                up.ExecuteNonQuery();
            }
            using (var cmd = Cn.CreateCommand())
            {
                cmd.Transaction = tr;
                // On an existing entry_id only value and updated_at change; scope, key,
                // provenance, created_at and superseded_by keep their stored values.
                cmd.CommandText = @"INSERT INTO memory (entry_id,scope,tenant_id,user_id,project_id,key,value,provenance,created_at,updated_at,superseded_by)
VALUES ($i,$s,$t,$u,$p,$k,$v,$pr,$c,$ua,$sb)
ON CONFLICT(entry_id) DO UPDATE SET value=excluded.value, updated_at=excluded.updated_at;";
                cmd.Parameters.AddWithValue("$i", e.EntryId);
                cmd.Parameters.AddWithValue("$s", e.Scope.ToString());
                cmd.Parameters.AddWithValue("$t", e.TenantId);
                cmd.Parameters.AddWithValue("$u", (object?)e.UserId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$p", (object?)e.ProjectId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$k", e.Key);
                cmd.Parameters.AddWithValue("$v", e.Value);
                cmd.Parameters.AddWithValue("$pr", JsonSerializer.Serialize(e.Provenance, JsonOpts.Default));
                cmd.Parameters.AddWithValue("$c", e.CreatedAt.ToString("O"));
                cmd.Parameters.AddWithValue("$ua", e.UpdatedAt.ToString("O"));
                cmd.Parameters.AddWithValue("$sb", (object?)e.SupersededBy ?? DBNull.Value);
                cmd.ExecuteNonQuery();
                // Commit comes after both commands. If either command throws, the transaction is
                // disposed uncommitted and rolled back, which also undoes the supersede update.
                tr.Commit();
            }
        }
        return e;
    }

    /// <summary>UserPreference (this tenant+user) + ProjectFact (this tenant+project) + GeneralLesson (all), live only.</summary>
    public IReadOnlyList<MemoryEntry> ContextFor(string tenantId, string? userId, string? projectId)
    {
        lock (_store.Gate)
        {
            var list = new List<MemoryEntry>();
            using var cmd = Cn.CreateCommand();
            // With a null userId or projectId, user_id=$u or project_id=$p never matches, so those
            // scopes return no rows. GeneralLesson rows come from every tenant. Results are sorted
            // by the scope name as text, then by key.
            cmd.CommandText = @"SELECT entry_id,scope,tenant_id,user_id,project_id,key,value,provenance,created_at,updated_at,superseded_by
FROM memory
WHERE superseded_by IS NULL AND (
      (scope='UserPreference' AND tenant_id=$t AND user_id=$u)
   OR (scope='ProjectFact'    AND tenant_id=$t AND project_id=$p)
   OR (scope='GeneralLesson'))
ORDER BY scope, key;";
            cmd.Parameters.AddWithValue("$t", tenantId);
            cmd.Parameters.AddWithValue("$u", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$p", (object?)projectId ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read()) { list.Add(Read(r)); }
            return list;
        }
    }

    /// <summary>Live ProjectFacts for a projectId, not filtered by tenant.</summary>
    public IReadOnlyList<MemoryEntry> ProjectFacts(string projectId)
    {
        lock (_store.Gate)
        {
            var list = new List<MemoryEntry>();
            using var cmd = Cn.CreateCommand();
            cmd.CommandText = @"SELECT entry_id,scope,tenant_id,user_id,project_id,key,value,provenance,created_at,updated_at,superseded_by
FROM memory WHERE scope='ProjectFact' AND project_id=$p AND superseded_by IS NULL ORDER BY key;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) { list.Add(Read(r)); }
            return list;
        }
    }

    /// <summary>
    /// Column ordinals must match the SELECT order used by both queries. Enum.Parse throws on a
    /// scope name that MemoryScope does not define.
    /// </summary>
    private static MemoryEntry Read(SqliteDataReader r) => new(
        r.GetString(0), Enum.Parse<MemoryScope>(r.GetString(1)), r.GetString(2),
        r.IsDBNull(3) ? null : r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4),
        r.GetString(5), r.GetString(6),
        JsonSerializer.Deserialize<Provenance>(r.GetString(7), JsonOpts.Default)!,
        DateTimeOffset.Parse(r.GetString(8)), DateTimeOffset.Parse(r.GetString(9)),
        r.IsDBNull(10) ? null : r.GetString(10));
}
