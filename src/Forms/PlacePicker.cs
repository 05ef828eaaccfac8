using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SARSLogbook.Logic;
using Stratumworx.UI;

namespace SARSLogbook.Forms;

/// <summary>
/// Google's suggestions box as it really behaves: type, and a list of places appears
/// beneath; keep typing and it narrows; arrow down into the list and resting on a row
/// takes it; double-click and it is taken. A pause while typing re-asks, and a
/// pause while the highlight rests asks for the selected place's own placeId.
///
/// <para>Two timers, both small, both stoppable: one for "the person has stopped typing"
/// (so each keystroke does not buy a request), one for "the person has stopped pointing"
/// (so arrowing down the list does not buy a place request per row). And one rule above
/// both: every request names its session, and a session is ended — fresh — exactly when
/// a place is chosen, because that is the last time Places is ever asked about.</para>
/// </summary>
internal sealed class PlacePicker : Panel
{
    private readonly MapService _maps;
    private readonly StratumTextBox _search = new() { Dock = DockStyle.Top };
    private readonly StratumList _list = new() { Dock = DockStyle.Top, Height = 104, Visible = false };
    private readonly StratumLabel _chosen = new() { Dock = DockStyle.Top, AutoSize = false, Height = 22 };
    private readonly System.Windows.Forms.Timer _typed = new() { Interval = 350 };
    private readonly System.Windows.Forms.Timer _settled = new() { Interval = 400 };
    private CancellationTokenSource? _asking;
    /// <summary>
    /// Set while this code fills the box or the list itself, so those changes start no timer and
    /// send no request.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// One token is shared by every suggestion request and by the place request that ends them. It
    /// is renewed only after a place is fetched.
    /// </summary>
    private string _session = Guid.NewGuid().ToString("N");

    /// <summary>Maps: the search service. Cue: what this kind of place is — "Home", "Search for a place".</summary>
    public PlacePicker(MapService maps, string cue)
    {
        _maps = maps;
        Height = 48; // search box + the one line saying what is picked
        _search.Inner.PlaceholderText = cue;
        _chosen.ForeColor = StratumTheme.DisabledText;

        // Docked top in reverse order, so the list sits under the search box and the
        // confirmation lands under that.
        Controls.Add(_chosen);
        Controls.Add(_list);
        Controls.Add(_search);

        // Stop then Start restarts the 350 ms count, so only a pause that long asks for
        // suggestions.
        _search.Inner.TextChanged += (_, _) => { if (!_filling) { _typed.Stop(); _typed.Start(); } };
        _search.Inner.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Down && _list.Visible && _list.ItemCount > 0)
            {
                _list.Focus();              // into the list; Google's down-arrow
                _list.SelectedIndex = 0;
                e.Handled = true;
            }
        };

        // Stopped first, so a slow answer cannot let the timer tick again and send a second
        // request.
        _typed.Tick += async (_, _) => { _typed.Stop(); await SuggestAsync(); };

        // Resting on a row for a moment picks it.
        _list.SelectedIndexChanged += (_, _) => { if (!_filling) { _settled.Stop(); _settled.Start(); } };
        // Stops the settle timer, so the same row is not fetched a second time when the pause runs
        // out.
        _list.DoubleClick += async (_, _) => { _settled.Stop(); await PickAsync(); };
        _settled.Tick += async (_, _) => { _settled.Stop(); await PickAsync(); };
    }

    /// <summary>The place that is saved for this slot, or typed in for this trip; null until one is.</summary>
    public MapPlace? Place { get; private set; }

    /// <summary>Fires when a place is picked, or when the map could not be asked.</summary>
    public event EventHandler? Picked;

    /// <summary>A plain-English note when the map itself is the problem.</summary>
    public string? Problem { get; private set; }

    /// <summary>What is currently saved for this slot — shows without asking, so the form opens ready to log.</summary>
    public void Show(MapPlace? place)
    {
        Place = place;
        _filling = true;
        _search.Text = place?.Name ?? "";
        _filling = false;
        _chosen.Text = place?.Address ?? "";
    }

    public new void Focus() => _search.Inner.Focus();

    private async Task SuggestAsync()
    {
        _asking?.Cancel();
        // The new source is also kept in a local, so the check after the await tests this request
        // and not a newer one.
        var asking = _asking = new CancellationTokenSource();
        try
        {
            var found = await _maps.SuggestAsync(_search.Text, _session, asking.Token);
            if (asking.IsCancellationRequested) return; // another keystroke arrived while this flew

            _filling = true;
            _list.Items.Clear();
            foreach (var suggestion in found) _list.Items.Add(suggestion);
            _filling = false;

            ShowList(found.Count > 0);
            Problem = null;
            // "Nothing found" appears only once at least 3 characters are typed. Shorter text just
            // shows the chosen address again.
            _chosen.Text = found.Count == 0 && _search.Text.Trim().Length >= 3
                ? "Nothing found. Try the street or the suburb."
                : Place?.Address ?? "";
        }
        // Only a cancel of its own is quiet: the client's timeout is a failure like any other.
        catch (OperationCanceledException) when (asking.IsCancellationRequested) { }
        catch (Exception error) when (error is MapException or HttpRequestException or TaskCanceledException)
        {
            // Typing still works: the caller falls back to kilometres.
            Problem = error is MapException ? error.Message
                : "The map could not be reached. Type the kilometres instead.";
            _chosen.Text = Problem;
            // Raised on failure too, so the owner can read Problem and offer typed kilometres.
            Picked?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task PickAsync()
    {
        // Nothing is selected, for example after the list was cleared: there is nothing to fetch.
        if (_list.SelectedItem is not MapSuggestion suggestion) return;
        try
        {
            var place = await _maps.PlaceAsync(suggestion.Id, _session);
            // Renewed only when the fetch succeeds. After a failure the same session carries on.
            _session = Guid.NewGuid().ToString("N"); // places happened — end the session, as Google does

            Place = place;
            Problem = null;
            _filling = true;
            _search.Text = place.Name;
            _filling = false;
            _chosen.Text = place.Address;
            ShowList(false);
            Picked?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error) when (error is MapException or HttpRequestException or TaskCanceledException)
        {
            Problem = error is MapException ? error.Message
                : "The map could not be reached. Type the kilometres instead.";
            _chosen.Text = Problem;
            Picked?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ShowList(bool show)
    {
        // Returning early leaves the height alone when nothing changes.
        if (_list.Visible == show) return;
        _list.Visible = show;
        // 48 covers the search box and the chosen line. With the list shown, 48 + 104 = 152.
        Height = 48 + (show ? _list.Height : 0);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _typed.Dispose();
            _settled.Dispose();
            // A suggestion still on its way stops at the cancellation check instead of filling a
            // disposed list.
            _asking?.Cancel();
        }
        base.Dispose(disposing);
    }
}
