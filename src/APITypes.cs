/*
 * Defines an IOException subtype for rejected API calls, carrying a code, and immutable records
 * for the API's data.
 */
using System.Net.Http;

namespace Brivizo;
public sealed class APIRejection(
    string code, string message, bool invalidatesSession = false) : IOException(message) {
    public string Code { get; } = code;
    /// <summary>
    /// Defaults to false, so a rejection leaves the session intact unless the thrower says
    /// otherwise.
    /// </summary>
    public bool InvalidatesSession { get; } = invalidatesSession;
}
public record Profile(Account Account, List<ImageTask> Tasks, string NextTime, string NextId);
public record Signature(Uri Url, Uri Input, string Storage);
public record RemoteState(
    TaskState State, string? Output, long? ResultBytes = null);
public record TaskSubmission(
    string ServerId, DateTimeOffset? EstimatedReadyAt);
