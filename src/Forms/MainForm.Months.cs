using System.Drawing;
using System.Windows.Forms;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Data;
using SARSLogbook.Logic;
using SARSLogbook.Sheets;
using Stratumworx.Sheets;
using Stratumworx.UI;
using Stratumworx.UI.Grid;

namespace SARSLogbook.Forms;

public sealed partial class MainForm : StratumRibbonForm
{
    /// <summary>Picks clients out of chosen logbook workbooks, skipping any already in the list.</summary>
    private void TakeClients(string[] files)
    {
        var found = WorkbookImport.ReadClientsFromLogbooks(files);
        // Clients already listed are matched by ClientKey, not by reference.
        var known = _clients.Select(ClientKey).ToHashSet();
        var fresh = found.Where(c => !known.Contains(ClientKey(c))).ToList();

        if (fresh.Count == 0)
        {
            Info($"Found {Count(found.Count, "client")}, all already in the list.");
            return;
        }

        var extra = found.Count > fresh.Count ? $" ({found.Count - fresh.Count} already in the list are left out.)" : "";
        if (!Confirm($"Add {Count(fresh.Count, "new client")} from {Count(files.Length, "logbook")}?{extra}", $"Add {fresh.Count}"))
        {
            return;
        }

        // Saved to the database before the in-memory list changes.
        _db.Save(fresh);
        _clients.AddRange(fresh);
        _clients = _clients.OrderBy(c => c.Name).ToList();
        BindClients(null);
        ShowList(_navClients);
        Status($"Added {Count(fresh.Count, "client")}");
    }


    private void AddExcludedDate()
    {
        // The row is saved at once with today and Leave. The date editor then opens on it.
        var d = new ExcludedDate { ExDate = DateTime.Today, Reason = "Leave" };
        _db.Save(d);
        _excluded.Insert(0, d);
        BindExcluded(d);
        ShowList(_navExcluded);
        var column = _gridExcluded.Columns["ExDate"]; // the date is usually the thing to set
        if (column is not null)
        {
            _gridExcluded.ShowEditor(_gridExcluded.FocusedRowHandle, column);
        }
    }


    private void DeleteExcluded()
    {
        var chosen = SelectedOf<ExcludedDate>(_gridExcluded);
        if (chosen.Count == 0 || !Confirm($"Delete {Count(chosen.Count, "excluded date")}?", $"Delete {chosen.Count}"))
        {
            return;
        }

        // Deleted from the database before the list, so a delete that throws leaves the list as it
        // was.
        _db.Delete(chosen);
        _excluded.RemoveAll(chosen.Contains);
        BindExcluded(null);
        Status($"Deleted {Count(chosen.Count, "date")}");
    }


    private async Task AddHolidaysAsync()
    {
        // The current year is always included, so holidays can be added before any odometer month
        // exists.
        var years = _odometers.Select(o => o.Month.Year).Append(DateTime.Today.Year).Distinct().OrderBy(y => y).ToList();
        var known = _excluded.Select(d => d.ExDate.Date).ToHashSet();
        var fresh = new List<ExcludedDate>();
        foreach (var year in years)
        {
            foreach (var holiday in await PublicHolidays.SouthAfricaAsync(year))
            {
                // Add returns false for a date that is already excluded for any reason, or already
                // taken from another year, so each date gets one entry.
                if (known.Add(holiday.Date))
                {
                    fresh.Add(new ExcludedDate { ExDate = holiday.Date, Reason = holiday.Name });
                }
            }
        }

        if (fresh.Count == 0)
        {
            Info("Every public holiday of " + string.Join(", ", years) + " is already excluded.");
            return;
        }

        _db.Save(fresh);
        _excluded.AddRange(fresh);
        // Kept newest first, matching AddExcludedDate, which inserts at the top.
        _excluded = _excluded.OrderByDescending(d => d.ExDate).ToList();
        BindExcluded(null);
        Status($"Added {Count(fresh.Count, "public holiday")} for " + string.Join(", ", years));
    }

    /// <summary>A planner that keeps trips off the excluded dates.</summary>
    private LogbookPlanner Planner() =>
        new LogbookPlanner(_excluded.Select(d => d.ExDate), null);

    /// <summary>Activates the focused month's sheet when the odometer tab's selection moves.</summary>
    internal void ShowSelectedMonth()
    {
        if (_book is null || FocusedOf<Odometer>(_gridOdometer) is not { } row)
        {
            return;
        }

        var sheet = _book[row.SheetName];
        // Hidden sheets are never activated, and the sheet already active is left alone.
        if (sheet is null || sheet.Hidden || sheet == _book.ActiveSheet)
        {
            return;
        }

        // The pending cell edit is committed before switching, so it lands in the sheet being
        // left.
        _sheet.CommitEdit();
        _book.Activate(sheet.Name);
    }

    /// <summary>Opens the focused odometer month's sheet.</summary>
    private void OpenMonth()
    {
        if (FocusedOf<Odometer>(_gridOdometer) is not { } row || _logbook is null)
        {
            return;
        }

        // A year's workbook holds only that year's months: opening one from another
        // tax year has to open that year's logbook instead.
        if (!EnsureTaxYear([row.Month]))
        {
            return;
        }

        _logbook.OpenMonth(row);
        _logbook.RemoveBlankDefaultSheet();
        RefreshMonth();
    }

    /// <summary>
    /// Whether the months all belong in the workbook the program has open.
    ///
    /// If not, saying so names the logbook: either there is one to open, or the
    /// months are offered as a new logbook of that year.
    /// </summary>
    private bool EnsureTaxYear(IReadOnlyCollection<DateTime> months)
    {
        if (_book is null || _logbook is null || months.Count == 0)
        {
            return false;
        }

        // Months from different tax years are turned away here, so below the first month's year
        // stands for all of them.
        if (TaxYear.MixedYears(months) is { } mixed)
        {
            Info(mixed);
            return false;
        }

        var names = _book.Sheets.Select(s => s.Name).ToList();
        if (months.All(m => TaxYear.Refusal(m, names) is null))
        {
            return true;
        }

        // Take the year from the months themselves, not whichever workbook comes first.
        var year = TaxYear.StartOf(months.First());
        var sheetYear = TaxYear.OfSheets(names);
        var file = _book.FilePath ?? _settings.WorkbookPath;
        var folder = file is not null ? Path.GetDirectoryName(file) : null;
        var workbooks = folder is not null && Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xlsx") : [];
        var logbook = TaxYear.FindWorkbook(file, year, workbooks);

        var span = TaxYear.SpanOf(months);
        var detail = $"{span} {(months.Count == 1 ? "belongs" : "belong")} to the {TaxYear.NameOf(year)} logbook";
        if (sheetYear is { } open)
        {
            detail += $", and the one open is {TaxYear.NameOf(open)}.";
        }
        else
        {
            detail += ".";
        }

        if (logbook is not null)
        {
            if (!Confirm($"{detail}{Environment.NewLine}{Environment.NewLine}Open {Path.GetFileName(logbook)}?", "Open it"))
            {
                return false;
            }

            // Asked only after the person agrees to switch, so declining the switch leaves the
            // open workbook as it was.
            if (!AskToSave())
            {
                return false;
            }

            Open(logbook);
        }
        else
        {
            if (!Confirm($"{detail}{Environment.NewLine}{Environment.NewLine}There is no logbook for {TaxYear.NameOf(year)} yet. Start it now?", "Start it"))
            {
                return false;
            }

            if (!StartLogbook(year))
            {
                return false;
            }
        }

        // Names are read again because Open or StartLogbook replaced the workbook. The new one can
        // still refuse a month, and that refusal is shown instead of returning true.
        names = _book.Sheets.Select(s => s.Name).ToList();
        if (months.Select(m => TaxYear.Refusal(m, names)).OfType<string>().FirstOrDefault() is { } refused)
        {
            Info(refused);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Offers to save unsaved changes before the program opens a different workbook.
    /// False if the person cancels.
    /// </summary>
    private bool AskToSave()
    {
        // Commits any cell being edited so its value counts toward IsDirty.
        _sheet.CommitEdit();
        if (_book is not { IsDirty: true })
        {
            return true;
        }

        switch (StratumMessageBox.Show(this, "Save the changes to this logbook first?", "SARS Logbook", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
        {
            case DialogResult.Cancel:
                return false;
            case DialogResult.Yes:
                // Yes carries on only if the save went through and nothing is left unsaved. A
                // failed save keeps the current workbook. No carries on without saving.
                return SaveWorkbook(false, true) && _book is not { IsDirty: true };
            default:
                return true;
        }
    }

    /// <summary>
    /// Shows the create wizard over the selected months, then returns the plans,
    /// or null if it is cancelled or the months belong in another logbook.
    /// </summary>
    private List<LogbookMonth>? AskCreateLogbook()
    {
        if (_logbook is null || _book is null || _busy)
        {
            return null;
        }

        _sheet.CommitEdit();

        // Planning needs at least one business client with a distance above zero; otherwise the
        // wizard is not shown.
        if (!_clients.Any(c => c.Use && c.TotalTripDistance > 0m))
        {
            Info("No business clients with distances: tick Business for the clients to visit.");
            return null;
        }

        var selected = _gridOdometer.GetSelectedRows().Select(_gridOdometer.GetRow).OfType<Odometer>().ToList();
        var sheets = _book.Sheets.Select(s => s.Name).ToList();
        using var wizard = new CreateLogbookWizard(_odometers, _clients, _excluded, sheets, selected, TaxYear.OfSheets(_book.Sheets.Select(s => s.Name)));
        if ((WizardForTest?.Invoke(wizard) ?? wizard.ShowDialog(this)) != DialogResult.OK)
        {
            return null;
        }

        // The wizard's months may belong in another tax year. EnsureTaxYear may open or start that
        // logbook, and the plans are dropped unless it succeeds.
        return EnsureTaxYear(wizard.Months.Select(m => m.Month).ToList()) ? wizard.Plans : null;
    }

    /// <summary>Modal stand-in for the create wizard in tests.</summary>
    internal Func<CreateLogbookWizard, DialogResult>? WizardForTest { get; set; }

    /// <summary>Writes each planned month's sheet.</summary>
    private void CreateLogbook(List<LogbookMonth> plans)
    {
        foreach (var plan in plans)
        {
            Status($"Writing {plan.SheetName}…");
            _logbook!.Write(plan);
        }

        // The blank default sheet is removed only after the months are written.
        _logbook!.RemoveBlankDefaultSheet();
        RefreshMonth();
        Status("Created " + Count(plans.Count, "month"));
    }

    /// <summary>
    /// The shown month as written in its sheet, with its odometer row, or null with
    /// a tip when there is none to plan into.
    /// </summary>
    private (LogbookMonth Month, Odometer Row)? ShownMonth()
    {
        if (_logbook is null)
        {
            return null;
        }

        if (_logbook.ActiveMonth() is not { } shown)
        {
            Info("Show a month's sheet first: double-click a month on the Odometer tab.");
            return null;
        }

        // A month can have a sheet but no odometer row. Planning needs the readings, so it stops
        // with a tip.
        if (_odometers.FirstOrDefault(o => o.Month == shown) is not { } row)
        {
            Info(LogbookMonth.SheetNameFor(shown) + " has no odometer readings. Add the month on the Odometer tab.");
            return null;
        }

        // Read can still return null, and then no tip is given.
        return _logbook.Read(row) is { } month ? (month, row) : null;
    }

    /// <summary>The shown month as written in its sheet, or null without a tip.</summary>
    private LogbookMonth? ShownMonthQuiet()
    {
        return _logbook is { } book && book.ActiveMonth() is { } shown && _odometers.FirstOrDefault(o => o.Month == shown) is { } row
            ? book.Read(row)
            : null;
    }

    /// <summary>
    /// Adds the focused client's trip to the shown month, on the first working day
    /// of the week with no trip to that client yet. Only business clients go on.
    /// </summary>
    private void AddTrip()
    {
        if (FocusedOf<Client>(_gridClients) is not { } client)
        {
            return;
        }

        if (!client.Use)
        {
            Info($"{client.Name} is not a business client (Business is not ticked). Only business trips go in the logbook.");
            return;
        }

        if (ShownMonth() is not var (month, _))
        {
            return;
        }

        // A trip that exactly uses up the remaining business distance is allowed. With 30 km still
        // needed, a 42 km trip leaves -12 and is refused.
        if (month.BusinessStillNeeded - client.TotalTripDistance < 0m)
        {
            Info($"This trip ({client.TotalTripDistance:n1} km) would take the business kilometres over 80% of the month: {month.BusinessStillNeeded:n1} km are still needed. Pick a shorter trip.");
            return;
        }

        var day = Planner().FreeDay(month, client.Name);
        if (day is null)
        {
            Info($"{month.SheetName} has no free working day left in a week without a visit to {client.Name} (one visit a week).");
            return;
        }

        LogbookPlanner.AddVisit(month, client, day.Value);
        // Sorting and renumbering put the added leg in date order, with consecutive numbers,
        // before the sheet is written.
        month.SortByDate();
        month.Renumber();
        _logbook!.Write(month);
        RefreshMonth();
        Status($"Added {client.Name} on {day:ddd d MMM}");
    }

    /// <summary>
    /// Figures the shown month's new days and shows them in the preview dialog.
    /// Returns the chosen plan, or null when cancelled or the trips won't all fit.
    /// </summary>
    private ChangePreviewDialog.Plan? PreviewChange(bool complete)
    {
        if (_busy)
        {
            return null;
        }

        _sheet.CommitEdit();
        if (ShownMonth() is not var (active, _))
        {
            return null;
        }

        var planner = Planner();

        ChangePreviewDialog.Plan? plan = complete ? planner.CompleteMonth(active) : planner.Shuffled(active);
        // A null plan means different things. For a shuffle, there are fewer working days than
        // trip days. For completion, the current month is drawn sorted as the plan, so the dialog
        // still opens.
        if (plan is null)
        {
            if (!complete)
            {
                Info("The month has fewer working days than trip days.");
                return null;
            }

            plan = ChangePreviewDialog.Draw(active, m =>
            {
                m.SortByDate();
                m.Renumber();
                return true;
            });
        }

        var name = active.SheetName;
        // Each regenerate plans afresh from the unchanged month. The reasons compare a proposal's
        // dates with the month's current dates.
        var dialog = new ChangePreviewDialog(
            (complete ? "Complete " : "Shuffle the dates of ") + name,
            plan,
            () => complete ? planner.CompleteMonth(active) : planner.Shuffled(active),
            p => ChangePreviewDialog.Reasons(p.Month.Trips.Select(t => t.Date), active.Trips.Select(t => t.Date)),
            complete);
        try
        {
            return (PreviewForTest?.Invoke(dialog) ?? dialog.ShowDialog(this)) == DialogResult.OK
                ? dialog.Chosen
                : null;
        }
        finally
        {
            dialog?.Dispose();
        }
    }

    /// <summary>Modal stand-in for the preview dialog in tests.</summary>
    internal Func<ChangePreviewDialog, DialogResult>? PreviewForTest { get; set; }

    /// <summary>
    /// Reorders the shown month's legs by date and writes the sheet. Quiet gives no
    /// tip when there is no month or it is already in date order.
    /// </summary>
    internal bool SortByDate(bool quiet)
    {
        var month = quiet ? ShownMonthQuiet() : ShownMonth()?.Month;
        if (month is null || _book?.ActiveSheet is not { } sheet)
        {
            return false;
        }

        // Keep the selection on the leg under the active cell.
        var before = month.Trips.ToList();
        var held = sheet.ActiveCell;
        // Sheet row 2 holds the first leg, so subtracting 2 turns the active cell's row into a leg
        // index: a cell on row 5 is leg 3. A cell above or below the legs gives no leg to follow.
        var leg = held.Row - 2;
        // The leg itself is kept, not its index, so it can be found again after sorting reorders
        // the list.
        var watched = leg >= 0 && leg < before.Count ? before[leg] : null;

        month.SortByDate();

        // Counts positions that now hold a different leg. Swapping two legs counts 2.
        var moved = before.Where((t, i) => month.Trips[i] != t).Count();
        // Nothing is written when the order is unchanged, so the workbook is not marked as
        // changed.
        if (moved == 0)
        {
            if (!quiet)
            {
                Status(month.SheetName + " is already in date order");
            }
            return false;
        }

        month.Renumber();
        _logbook!.Write(month);

        if (watched is not null)
        {
            // The selection moves after the write, to the leg's new index with the same 2-row
            // offset.
            var row = 2 + month.Trips.IndexOf(watched);
            sheet.Select(CellRange.Of(new CellAddress(row, held.Column)), new CellAddress(row, held.Column));
        }

        RefreshMonth();
        Status($"{month.SheetName} sorted by date: {Count(moved, "leg")} moved");
        return true;
    }

    /// <summary>Writes the previewed shuffle to the shown sheet.</summary>
    private void Shuffle(ChangePreviewDialog.Plan plan)
    {
        _logbook!.Write(plan.Month);
        RefreshMonth();
        Status("Moved " + Count(plan.TripsMoved, "trip") + " to new days");
    }

    /// <summary>Writes the previewed completion to the shown sheet.</summary>
    private void Complete(ChangePreviewDialog.Plan plan)
    {
        _logbook!.Write(plan.Month);
        RefreshMonth();
        Status($"Completed {plan.Month.SheetName}" + (plan.TripsMoved > 0 ? $": {Count(plan.TripsMoved, "trip")} moved to fresh working days" : ""));
        ShowList(_navOdometer);
    }

    private void RefreshMonth()
    {
        if (_logbook is null)
        {
            return;
        }

        var shown = _logbook.ActiveMonth();
        // The month tools stay hidden while the print view shows, even when a month is shown.
        _pageMonthTools.Visible = shown.HasValue && !_printShowing;
        ShowTaxYear();
        var row = shown is null ? null : _odometers.FirstOrDefault(o => o.Month == shown.Value);
        var month = row is null ? null : _logbook.Read(row);
        ShowOnCalendar(shown, month);
        if (month is null)
        {
            _txtMonth.Text = shown is null ? "No month shown" : LogbookMonth.SheetNameFor(shown.Value) + ": no readings";
            _txtBusiness.Text = _txtRemaining.Text = "";
            // An empty list, not null, clears the trips grid.
            _gridTrips.DataSource = new List<TravelRecord>();
            _navTrips.Count = null;
            _navTrips.Summary = "No month shown";
            return;
        }

        _txtMonth.Text = $"{month.SheetName}: {month.TotalKm:n0} km";
        var left = month.BusinessStillNeeded;
        // A negative remainder means the month is already past 80% business. It is shown as a
        // positive excess in red: -12.5 becomes "12.5 km over 80%".
        _txtBusiness.Text = left >= 0m ? $"Business: {left:n1} km still to log" : $"Business: {-left:n1} km over 80%";
        _txtBusiness.ForeColor = left < 0m ? Color.Firebrick : null;
        _txtRemaining.Text = $"Odometer: {month.Remaining:n1} km remaining";
        _gridTrips.DataSource = month.Trips;
        _navTrips.Count = month.Trips.Count;
        _navTrips.Summary = month.SheetName;
    }
}
