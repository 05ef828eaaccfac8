using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SARSLogbook.Logic;

/// <summary>
/// The address search service: suggestions for what was typed, the position of a place,
/// and the road distance between two places.
/// </summary>
public sealed class MapService {
    /// <summary>The server a default-configured copy of the application asks.</summary>
    public static readonly string Server = Environment.GetEnvironmentVariable("SARSLOGBOOK_MAPS") is { Length: > 0 } server
        ? server.TrimEnd('/')
        : "https://maps.logbook-service.example";

    /// <summary>
    /// One client serves every instance. Its 10-second timeout covers each request, and running out
    /// shows up as a cancellation rather than a MapException.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    readonly string _server;

    public MapService(string? server = null) => _server = (server ?? Server).TrimEnd('/');


    /// <summary>What someone typed as a list of places they could mean.</summary>
    public async Task<List<MapSuggestion>> SuggestAsync(string text, string session,
        CancellationToken cancel = default) {
        if (text.Trim().Length < 3)                 // a search needs more to ask about
            return [];
        var found = await Get<Suggestions>(
            $"/suggest?q={Uri.EscapeDataString(text.Trim())}&session={Uri.EscapeDataString(session)}", cancel);
        // A reply without a "suggestions" member gives a null list, which becomes an empty one.
        return found.Items ?? [];
    }


    /// <summary>The position of the place a suggestion stood for.</summary>
    public Task<MapPlace> PlaceAsync(string id, string session, CancellationToken cancel = default) =>
        Get<MapPlace>($"/place?id={Uri.EscapeDataString(id)}&session={Uri.EscapeDataString(session)}", cancel);


    /// <summary>The road distance between two places.</summary>
    public Task<MapDistance> DistanceAsync(string fromId, string toId, CancellationToken cancel = default) =>
        Get<MapDistance>($"/distance?from={Uri.EscapeDataString(fromId)}&to={Uri.EscapeDataString(toId)}", cancel);


    async Task<T> Get<T>(string path, CancellationToken cancel) {
        using var response = await Http.GetAsync(_server + path, cancel);
        // On a failed status the service's own "error" text is preferred, and the status code is
        // the fallback message.
        if (!response.IsSuccessStatusCode) {
            Problem? reason = null;
            try {
                reason = await response.Content.ReadFromJsonAsync<Problem>(cancel);
            }
            catch {
                // the body was not the usual one
            }
            throw new MapException(reason?.Error ?? $"The map service answered {(int)response.StatusCode}.");
        }
        // A body that is the JSON literal null is turned into an error, so callers never get a
        // null result.
        return await response.Content.ReadFromJsonAsync<T>(cancel)
            ?? throw new MapException("The map service gave no answer.");
    }

    /// <summary>
    /// The names here are the wire names of the service's JSON.
    /// </summary>
    sealed record Suggestions([property: JsonPropertyName("suggestions")] List<MapSuggestion>? Items);
    sealed record Problem([property: JsonPropertyName("error")] string Error);
}


/// <summary>Raised when the map service cannot answer.</summary>
public sealed class MapException(string message) : Exception(message);
