using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SARSLogbook.Logic;

/// <summary>
/// One place the user can pick from a search, ready to place a pin with <see cref="Id" />.
/// </summary>
/// <param name="Id">Provider place identifier, stable enough to use as a map marker id.</param>
/// <param name="Name">The place's own name, used as the pin title.</param>
/// <param name="Detail">
/// Disambiguating context shown beside <paramref name="Name" /> - address, city,
/// category - since searches are often for names only ("Woolworths", "Dr Patel").
/// </param>
/// <remarks>
/// Deliberately narrower than <see cref="MapPlace" />: a search result owes the user
/// enough to recognise and choose it, nothing more.
/// </remarks>
public sealed record MapSuggestion(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("name")] string Name,
	[property: JsonPropertyName("detail")] string? Detail)
{
	/// <summary>Name and detail as one readable line, for lists with no room for two.</summary>
	/// <returns><see cref="Name" />, plus <c>- <see cref="Detail" /></c> when one exists.</returns>
	public override string ToString() => string.IsNullOrEmpty(Detail) ? Name : $"{Name} - {Detail}";
}
