using System;
using System.Collections.Generic;
using System.Linq;
using SARSLogbook.BusinessObjects;

namespace SARSLogbook.Logic;

/// <summary>
/// Spreads client visits over a month's working days until the business distance is reached.
/// </summary>
public sealed class LogbookPlanner
{
	public const string BusinessReason = "Support/Training";
	public const string ReturnReason = "Return from Client Visit";
	public const string DefaultBase = "Home Office";

	private readonly HashSet<DateTime> _excluded;
	private readonly Random _random;

	/// <summary>Most visits one planned month may hold.</summary>
	public int MaxVisits { get; set; } = 10;

	/// <param name="excludedDays">Days no trip may be planned on.</param>
	/// <param name="random">Source of the shuffles; a fresh one when none is given.</param>
	public LogbookPlanner(IEnumerable<DateTime> excludedDays, Random? random = null)
	{
		_excluded = excludedDays.Select(d => d.Date).ToHashSet();
		_random = random ?? new Random();
	}

	/// <summary>Every day of the month that is neither a weekend nor excluded.</summary>
	public List<DateTime> WorkingDays(DateTime month)
	{
		var days = new List<DateTime>();
		var count = DateTime.DaysInMonth(month.Year, month.Month);
		for (var day = 1; day <= count; day++)
		{
			var date = new DateTime(month.Year, month.Month, day);
			if (WhyNot(date) == null) days.Add(date);
		}

		return days;
	}

	/// <summary>Why no trip may be planned on a day, or null when it may.</summary>
	/// <param name="day">The day to check.</param>
	/// <param name="reasons">Optional wording for excluded days.</param>
	public string? WhyNot(DateTime day, IReadOnlyDictionary<DateTime, string>? reasons = null)
	{
		day = day.Date;
		if (day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday)
			return day.DayOfWeek.ToString();

		if (_excluded.Contains(day))
		{
			if (reasons == null || !reasons.TryGetValue(day, out var reason) || string.IsNullOrEmpty(reason))
				return "an excluded date";
			return reason;
		}

		return null;
	}

	/// <summary>Plans the month's visits from the odometer readings and the clients in use.</summary>
	public LogbookMonth Plan(Odometer odometer, IEnumerable<Client> clients)
	{
		var month = new LogbookMonth(odometer.Month, odometer.OpeningKM, odometer.ClosingKM);
		if (month.TotalKm <= 0) return month;

		// Any round trip longer than a third of the business target is dropped; with a 900 km
		// target, only trips of 300 km or less are kept.
		var cap = month.BusinessTarget / 3;
		var candidates = clients.Where(c => c.Use && !string.IsNullOrWhiteSpace(c.Name) && c.Distance >= 0 &&
		                                    c.ReturnDistance >= 0 && c.TotalTripDistance > 0 &&
		                                    c.TotalTripDistance <= cap).ToList();
		if (candidates.Count == 0) return month;

		// The free days are shuffled once, so the first suitable day DayFor finds is a random one.
		var free = WorkingDays(month.Month).OrderBy(_ => _random.Next()).ToList();
		var visits = Math.Min(Math.Max(1, MaxVisits), free.Count);
		var shortest = candidates.Min(c => c.TotalTripDistance);
		var planned = 0m;
		var used = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		var weeks = new HashSet<(string, DateTime)>(new PlaceWeekComparer());

		int Visits(Client c) => used.GetValueOrDefault(c.Name ?? string.Empty);

		DateTime? DayFor(Client c)
		{
			var day = free.FirstOrDefault(d => !weeks.Contains((c.Name ?? string.Empty, WeekOf(d))));
			// FirstOrDefault gives default(DateTime) when no day fits, which is turned into null
			// here.
			return day != default ? day : null;
		}

		for (var visit = 0; visit < visits; visit++)
		{
			var gap = month.BusinessTarget - planned;
			// No candidate can fit once the gap is below the shortest trip.
			if (gap < shortest) break;

			var fitting = candidates.Where(c => c.TotalTripDistance <= gap && DayFor(c).HasValue).ToList();
			if (fitting.Count == 0) break;

			var left = visits - visit;
			Client client;
			if (left == 1)
			{
				// The last visit takes the longest trip that still fits, to end as near the target
				// as it can.
				client = fitting.OrderByDescending(c => c.TotalTripDistance).First();
			}
			else
			{
				var longest = fitting.Max(c => c.TotalTripDistance);
				// Keeps clients after which the rest of the gap can still be covered by the
				// remaining visits at the longest trip each. Gap 500, 3 visits left, longest 200:
				// trips of 100 km or more qualify.
				var pool = fitting.Where(c => gap - c.TotalTripDistance <= (left - 1) * longest).ToList();
				if (pool.Count == 0)
					pool = fitting.Where(c => c.TotalTripDistance == longest).ToList();

				// Among the qualifying clients, the least-visited are preferred so visits spread
				// across clients.
				var fewest = pool.Min(Visits);
				var least = pool.Where(c => Visits(c) == fewest).ToList();
				client = least[_random.Next(least.Count)];
			}

			var date = DayFor(client)!.Value;
			free.Remove(date);
			weeks.Add((client.Name ?? string.Empty, WeekOf(date)));
			AddVisit(month, client, date);
			planned += client.TotalTripDistance;
			used[client.Name ?? string.Empty] = Visits(client) + 1;
		}

		month.SortByDate();
		month.Renumber();
		return month;
	}

	/// <summary>
	/// A random working day with no trip yet, and, when a place is given, in a week without that place.
	/// </summary>
	public DateTime? FreeDay(LogbookMonth month, string? place = null)
	{
		var used = month.Trips.Where(t => t.Date.HasValue).Select(t => t.Date!.Value.Date).ToHashSet();
		var busyWeeks = place == null
			? new HashSet<DateTime>()
			: month.Trips.Where(t => t.Date.HasValue && PlacesOf(t).Contains(place, StringComparer.OrdinalIgnoreCase))
				.Select(t => WeekOf(t.Date!.Value)).ToHashSet();

		var days = WorkingDays(month.Month).Where(d => !used.Contains(d) && !busyWeeks.Contains(WeekOf(d))).ToList();
		if (days.Count != 0) return days[_random.Next(days.Count)];

		return null;
	}

	/// <summary>The Monday of the week a day falls in.</summary>
	public static DateTime WeekOf(DateTime day) =>
		day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7));

	/// <summary>
	/// A return leg's place is where it starts, so a visit and its return count as one place for
	/// the week rule.
	/// </summary>
	private static IEnumerable<string> PlacesOf(TravelRecord t) =>
		t.Reason != ReturnReason ? [t.To] : [t.From];

	/// <summary>Adds the trip to a client and, when it has one, the return leg.</summary>
	public static void AddVisit(LogbookMonth month, Client client, DateTime day)
	{
		var from = string.IsNullOrWhiteSpace(client.Origin) ? DefaultBase : client.Origin;
		var back = string.IsNullOrWhiteSpace(client.ReturnTo) ? DefaultBase : client.ReturnTo;
		var name = client.Name ?? "(client)";

		month.Trips.Add(new TravelRecord
		{
			Date = day, From = from, To = name, Reason = BusinessReason, BusinessKm = client.Distance,
		});
		if (client.ReturnDistance > 0)
		{
			month.Trips.Add(new TravelRecord
			{
				Date = day, From = name, To = back, Reason = ReturnReason, BusinessKm = client.ReturnDistance,
			});
		}
	}

	/// <summary>
	/// Moves each day's trips to another working day, keeping each place to once a week.
	/// </summary>
	/// <returns>False when no such arrangement was found.</returns>
	public bool ShuffleDates(LogbookMonth month)
	{
		var days = month.Trips.Where(t => t.Date.HasValue)
			.GroupBy(t => t.Date!.Value.Date)
			.Select(g => (Day: g.Key, Places: g.SelectMany(PlacesOf).ToHashSet(StringComparer.OrdinalIgnoreCase)))
			.ToList();
		var working = WorkingDays(month.Month);
		// Each day that has trips needs a working day of its own.
		if (working.Count < days.Count) return false;

		for (var attempt = 0; attempt < 200; attempt++)
		{
			var open = working.OrderBy(_ => _random.Next()).ToList();
			var weeks = new HashSet<(string, DateTime)>(new PlaceWeekComparer());
			var moved = new Dictionary<DateTime, DateTime>();
			var fits = true;

			foreach (var (day, places) in days.OrderBy(_ => _random.Next()))
			{
				// A day's trips move together, so every place on that day must still be free in
				// the target week.
				var target = open.FirstOrDefault(d => places.All(p => !weeks.Contains((p, WeekOf(d)))));
				if (target == default)
				{
					fits = false;
					break;
				}

				open.Remove(target);
				foreach (var place in places)
					weeks.Add((place, WeekOf(target)));
				moved[day] = target;
			}

			// A failed attempt leaves the trips untouched; after 200 failures the method returns
			// false.
			if (!fits) continue;

			foreach (var trip in month.Trips)
			{
				if (trip.Date.HasValue)
					trip.Date = moved[trip.Date.Value.Date];
			}

			month.SortByDate();
			month.Renumber();
			return true;
		}

		return false;
	}

	/// <summary>The month with its trips moved to other working days, for the preview; null when no arrangement fits.</summary>
	public Forms.ChangePreviewDialog.Plan? Shuffled(LogbookMonth month) => Forms.ChangePreviewDialog.Draw(month, ShuffleDates);

	/// <summary>The month completed for the preview: its trips on fresh working days, in date order and renumbered; null when no arrangement fits.</summary>
	public Forms.ChangePreviewDialog.Plan? CompleteMonth(LogbookMonth month) => Forms.ChangePreviewDialog.Draw(month, ShuffleDates);

	private sealed class PlaceWeekComparer : IEqualityComparer<(string, DateTime)>
	{
		public bool Equals((string, DateTime) a, (string, DateTime) b) =>
			a.Item2 == b.Item2 && string.Equals(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// The hash uses the same case-insensitive comparison as Equals, so keys that compare equal
		/// hash alike.
		/// </summary>
		public int GetHashCode((string, DateTime) x) =>
			HashCode.Combine(x.Item2, StringComparer.OrdinalIgnoreCase.GetHashCode(x.Item1));
	}
}
