/*
 * Tag edits take two steps: a plan is built from JSON changes, then applied with that plan and its
 * SHA-256.
 */
using System.Text.Json;

namespace Zalvoro.V2.Tools;

public interface ITiaTagEditing
{
    JsonElement PianificaTag(string progetto, string dispositivo, string modificheJson, string cartella);

    JsonElement ApplicaTag(string progetto, string dispositivo, string piano, string sha256Piano, string prove);
}
