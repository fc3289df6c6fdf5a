/*
 * Defines the request and reply records and the JSON settings they share.
 */
using System.Text.Json;

namespace AmazingKeyboard.Companion.Core;

internal sealed record ControlState(bool On);

internal sealed record Request(string Id, string Control, bool On);

internal sealed record Reply(string? Id, bool Ok, IReadOnlyDictionary<string, ControlState> State, string? Error);

internal static class Protocol
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names, and required constructor parameters
    /// make a request without on fail, as the session test expects.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) {
        MaxDepth = 8,
        RespectRequiredConstructorParameters = true
    };

    public static Request Parse(string line) =>
        JsonSerializer.Deserialize<Request>(line, Json) ?? throw new JsonException("The request is null.");
}
