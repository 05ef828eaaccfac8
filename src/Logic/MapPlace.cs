using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SARSLogbook.Logic;

/// <summary>
/// One place on the map, ready to pin with <see cref="Id" />.
/// </summary>
/// <param name="Id">Provider place identifier, stable enough to use as a map marker id.</param>
/// <param name="Name">The place's own name, used as the pin title.</param>
/// <param name="Address">
/// Full postal address, so two branches with the same name (a Standard Bank, say) can be told apart.
/// </param>
public sealed record MapPlace(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("name")] string Name,
	[property: JsonPropertyName("address")] string Address);
