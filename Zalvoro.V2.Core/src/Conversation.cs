/*
 * Immutable record linking a conversation identifier to its project, title and creation time.
 */
namespace Zalvoro.V2.Core;

public sealed record Conversation(string ConversationId, string ProjectId, string Title, DateTimeOffset CreatedAt);
