using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SARSLogbook.Logic;

/// <summary>
/// One driven leg between two points, for the logbook.
/// </summary>
/// <param name="Km">Distance in kilometres.</param>
/// <param name="Minutes">Driving time in minutes.</param>
public sealed record MapDistance(
	[property: JsonPropertyName("km")] decimal Km,
	[property: JsonPropertyName("minutes")] int Minutes)
{
}
