using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Logic;
using Stratumworx.UI;

namespace SARSLogbook.Forms;

/// <summary>
/// Quick Trip, the equivalent of Outlook Logbook's: start at a place, drive to a named company
/// or business, meet the person there, and drive back. Each of those is something a claim needs —
/// the name goes in the logbook, and the two distances are what you are paid for — and the last two
/// are the ones people wrote down by hand in Outlook, because working out a kilometre distance
/// is somebody's afternoon and the only record was what they typed.
///
/// <para>Where you start and where you end the day is not asked once per company: it is saved
/// (the settings' Home and Office) and offered already chosen. And the business itself is looked up with Maps,
/// which is exactly how it is found — a tile and a road distance — rather than typed in a second
/// time as well.</para>
/// </summary>
internal sealed class QuickTripDialog : StratumForm
{
    /// <summary>
    /// The order is relied on everywhere: 0 is Home, 1 is Office, 2 is Elsewhere, and only 0 and 1
    /// are ever saved.
    /// </summary>
    private static readonly string[] Ends = ["Home", "Office", "Elsewhere"];

    private readonly AppSettings _settings;
    private readonly MapService _maps;
    private readonly PlacePicker _fromPlace, _companyPlace, _backPlace;
    private readonly StratumRadioGroup _from = new() { Height = 26, Width = 330 };
    private readonly StratumRadioGroup _back = new() { Height = 26, Width = 330 };
    private readonly StratumLabel _fromNote = new() { AutoSize = false, Height = 20, Width = 440 };
    private readonly StratumLabel _backNote = new() { AutoSize = false, Height = 20, Width = 440 };
    private readonly StratumTextBox _company = new() { Width = 440 };
    private readonly StratumSpin _there = new() { Width = 110, DecimalPlaces = 1, Maximum = 5000, Unit = "km" };
    private readonly StratumSpin _return = new() { Width = 110, DecimalPlaces = 1, Maximum = 5000, Unit = "km" };
    private readonly StratumLabel _status = new() { Dock = DockStyle.Bottom, AutoSize = false, Height = 40 };
    private readonly StratumButton _add = new() { Text = "Add trip", Width = 110, Height = 28 };
    private readonly StratumButton _another = new() { Text = "Add and start another", Width = 170, Height = 28 };
    private int _asked; // the newest road-distance question being asked; an answer to an older one is set aside

    /// <summary>What was added while the dialog was open, in the order it was added.</summary>
    public List<Client> Added { get; } = [];

    public QuickTripDialog(AppSettings settings, MapService maps)
    {
        _settings = settings;
        _maps = maps;
        Text = "Quick Trip";
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(600, 560);
        MinimumSize = SizeFromClientSize(new Size(560, 460)); // not resizable below this, on any screen
        Padding = new Padding(16);

        _fromPlace = new PlacePicker(maps, "Search for an address or a business") { Width = 440 };
        _companyPlace = new PlacePicker(maps, "Where is it? Search for the company or its address") { Width = 440 };
        _backPlace = new PlacePicker(maps, "Search for an address or a business") { Width = 440 };
        _from.SetItems(Ends); _from.Columns = 3;
        _back.SetItems(Ends); _back.Columns = 3;
        _fromNote.ForeColor = _backNote.ForeColor = StratumTheme.DisabledText;
        _company.Inner.PlaceholderText = "The company's name, as it goes in the logbook";

        // The layout: a caption and the box for it, one tidy grid. The picker grows to show its
        // suggestions, pushing the rows below it down.
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2 };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Each call adds two cells, caption then control, so the two-column table fills one row
        // per call.
        void Row(string label, Control c) { table.Controls.Add(new StratumLabel { Text = label, AutoSize = false, Height = 26, Width = 96 }); table.Controls.Add(c); }

        // An empty caption keeps the picker and its note in the second column, under their choice.
        Row("Start", _from); Row("", _fromPlace); Row("", _fromNote);
        Row("Company", _company); Row("", _companyPlace);
        Row("End", _back); Row("", _backPlace); Row("", _backNote);
        var distances = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        distances.Controls.Add(new StratumLabel { Text = "There", AutoSize = false, Width = 44, Height = 26 });
        distances.Controls.Add(_there);
        distances.Controls.Add(new StratumLabel { Text = "Back", AutoSize = false, Width = 44, Height = 26, Margin = new Padding(16, 3, 3, 3) });
        distances.Controls.Add(_return);
        Row("Distance", distances);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 0, 0) };
        var cancel = new StratumButton { Text = "Cancel", Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
        // The flow runs right to left, so Cancel sits rightmost, then Add trip, then Add and start
        // another.
        buttons.Controls.AddRange([cancel, _add, _another]);
        CancelButton = cancel; AcceptButton = _add;

        Controls.Add(table);
        Controls.Add(_status);
        Controls.Add(buttons);

        _from.SelectedIndexChanged += (_, _) => EndChanged(_from, _fromPlace, _fromNote);
        _back.SelectedIndexChanged += (_, _) => EndChanged(_back, _backPlace, _backNote);

        // Also raised on a map failure. Remember ignores a null place, and WorkOutAsync does
        // nothing until all three ends are known.
        _fromPlace.Picked += (_, _) => { Remember(_from, _fromPlace, _fromNote); _ = WorkOutAsync(); };
        _backPlace.Picked += (_, _) => { Remember(_back, _backPlace, _backNote); _ = WorkOutAsync(); };
        _companyPlace.Picked += (_, _) =>
        {
            var found = _companyPlace.Place;
            // Only an empty name is filled in, so a name already typed for the logbook is kept.
            if (found is not null && string.IsNullOrWhiteSpace(_company.Text)) _company.Text = found.Name;
            _ = WorkOutAsync();
        };

        _company.Inner.TextChanged += (_, _) => Ready();
        _there.ValueChanged += (_, _) => Ready();
        _return.ValueChanged += (_, _) => Ready();
        _add.Click += (_, _) => Finish(again: false);
        _another.Click += (_, _) => Finish(again: true);

        // A place already saved is chosen already — so the normal case, the same end of the day
        // coming back, is one name typed and two numbers asked for, and the second is the only real one.
        int i = _settings.Home != null ? 0 : _settings.Office != null ? 1 : 0;
        _from.SelectedIndex = i;
        _back.SelectedIndex = i;
        // Called directly, so notes and pickers are filled whether or not setting SelectedIndex
        // above raised the event.
        EndChanged(_from, _fromPlace, _fromNote);
        EndChanged(_back, _backPlace, _backNote);

        Shown += (_, _) => _company.Inner.Focus();
        Ready();
    }

    private MapPlace? Saved(int index) => index switch
    {
        0 => _settings.Home,
        1 => _settings.Office,
        _ => null,
    };

    private void EndChanged(StratumRadioGroup which, PlacePicker picker, StratumLabel note)
    {
        int i = which.SelectedIndex;
        var saved = Saved(i);
        note.Text = i == 2 ? ""
            : saved is null ? $"Where is your {Ends[i].ToLowerInvariant()}? Search once and it is kept."
            : $"Your saved {Ends[i]}. Search to change it.";
        picker.Show(saved);        // what is saved is already there — this form is for logging, not settings
        _ = WorkOutAsync();
    }

    private void Remember(StratumRadioGroup which, PlacePicker picker, StratumLabel note)
    {
        var place = picker.Place;
        // A place picked for Elsewhere is used for this trip only and never saved.
        if (place is null || which.SelectedIndex == 2) return;
        if (which.SelectedIndex == 0) _settings.Home = place; else _settings.Office = place;
        _settings.Save();
        note.Text = $"Saved as your {Ends[which.SelectedIndex]}.";

        // Same end of the day on the way back: keep the two ends matching until they are told otherwise.
        var (other, otherPicker, otherNote) = which == _from ? (_back, _backPlace, _backNote) : (_from, _fromPlace, _fromNote);
        // If the other end has the same choice, it is refreshed to show the place just saved. This
        // also asks for the distances again.
        if (other.SelectedIndex == which.SelectedIndex) EndChanged(other, otherPicker, otherNote);
    }

    /// <summary>
    /// Home and Office are logged by their word, and Elsewhere by the picked place's name. The
    /// result is empty while nothing is picked, which keeps Ready false.
    /// </summary>
    private string Label(StratumRadioGroup which, PlacePicker picker) =>
        which.SelectedIndex < 2 ? Ends[which.SelectedIndex] : picker.Place?.Name ?? "";

    /// <summary>The two road distances, once we know both ends. Asked again whenever an end changes,
    /// and only the newest answer is used: two questions in the air at once is two answers racing.</summary>
    private async Task WorkOutAsync()
    {
        // An answer still on its way is set aside first, so an end cleared meanwhile does not get it.
        int asked = ++_asked;
        // Until all three ends are known nothing is asked, and any distances already typed stay as
        // they are.
        if (_fromPlace.Place is null || _companyPlace.Place is null || _backPlace.Place is null)
        {
            Ready();
            return;
        }

        _status.ForeColor = StratumTheme.DisabledText;
        _status.Text = "Working out the distances…";
        try
        {
            // Two distance questions, asked together.
            var askThere = _maps.DistanceAsync(_fromPlace.Place.Id, _companyPlace.Place.Id);
            var askBack = _maps.DistanceAsync(_companyPlace.Place.Id, _backPlace.Place.Id);
            var there = await askThere;
            var back = await askBack;
            if (asked != _asked) return; // an end was changed while the answer was on its way

            // Setting these raises ValueChanged and so Ready. The status is written after it, so
            // the road summary is not overwritten.
            _there.Value = there.Km;
            _return.Value = back.Km;
            _status.Text = $"By road: {there.Km:0.0} km there (about {there.Minutes} min), {back.Km:0.0} km back.";
            Ready(keepStatus: true);
        }
        catch (Exception error) when (error is MapException or HttpRequestException or TaskCanceledException)
        {
            if (asked != _asked) return;
            _status.ForeColor = StratumTheme.Negative;
            _status.Text = (error is MapException ? error.Message
                : "The map could not be reached.") + " Type the kilometres instead.";
            Ready(keepStatus: true);
        }
    }

    private void Ready(bool keepStatus = false)
    {
        // The company name, both distances above zero and a label for each end are all needed.
        bool ok = !string.IsNullOrWhiteSpace(_company.Text) && _there.Value > 0 && _return.Value > 0
            && !string.IsNullOrWhiteSpace(Label(_from, _fromPlace)) && !string.IsNullOrWhiteSpace(Label(_back, _backPlace));
        _add.Enabled = _another.Enabled = ok;
        // keepStatus leaves a distance or confirmation message in place. When ready, the earlier
        // message is left as well.
        if (keepStatus || ok) return;
        _status.ForeColor = StratumTheme.DisabledText;
        _status.Text = string.IsNullOrWhiteSpace(_company.Text) ? "Name the company, and find where it is."
            : _there.Value <= 0 || _return.Value <= 0 ? "Find the company on the map, or type both distances."
            : "Choose where you start and where you end.";
    }

    private void Finish(bool again)
    {
        Added.Add(new Client
        {
            Origin = Label(_from, _fromPlace),
            Name = _company.Text.Trim(),
            Distance = _there.Value,
            ReturnTo = Label(_back, _backPlace),
            ReturnDistance = _return.Value,
            Use = true,
        });

        if (!again) { DialogResult = DialogResult.OK; Close(); return; }

        // Only the company is cleared. Start and end stay chosen for the next trip.
        _company.Text = "";
        // With no company place, WorkOutAsync asks nothing until a new company is found.
        _companyPlace.Show(null);
        _asked++; // an answer still on its way was for the company just added
        // Zero distances disable both buttons again through ValueChanged and Ready.
        _there.Value = _return.Value = 0;
        _status.ForeColor = StratumTheme.Positive;
        // Added[^1] is the entry just added.
        _status.Text = $"{Added[^1].Name} added ({Added.Count} so far). Name the next company.";
        _company.Inner.Focus();
        Ready(keepStatus: true);
    }
}
