/*
 * Keeps three lists loaded from the database (odometer months, clients and excluded dates), each
 * shown in a grid with a navigator count and summary; excluded dates are also marked on the
 * calendar. Every edit, add, delete, clipboard paste, workbook import or file drop updates both
 * the field list and the database, then calls the matching Bind method. That method hands the grid
 * a copy of the list and puts the focus back on the row it was on. Odometer changes also set a
 * month's opening reading to the previous month's closing reading. The properties ending in
 * ForTest let a test answer the modal dialogs, so the import paths can run without a user.
 */
namespace SARSLogbook.Forms
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using BusinessObjects;
    using Data;
    using Logic;
    using Sheets;
    using Stratumworx.Sheets;
    using Stratumworx.UI;
    using Stratumworx.UI.Grid;

    public sealed partial class MainForm : StratumRibbonForm
    {
        /// <summary>Everything, from the database, oldest first.</summary>
        private void ReloadAll()
        {
            // Odometer months stay oldest first, because BindOdometer and AddMonth take the last
            // element as the latest month and ChainOpenings compares neighbours. Excluded dates
            // are held newest first and clients in name order.
            _odometers = this._db.Load<Odometer>().OrderBy(o => o.Month).ToList();
            _clients = this._db.Load<Client>().OrderBy(c => c.Name).ToList();
            _excluded = this._db.Load<ExcludedDate>().OrderByDescending(d => d.ExDate).ToList();

            // All three binds run, so a failed save in SaveEdit brings every grid, summary and the
            // calendar back to what the store holds.
            this.BindOdometer();
            this.BindClients();
            this.BindExcluded();
        }

        private void BindOdometer(Odometer focus = null)
        {
            this.MarkMonthsInBook();
            Rebind(_gridOdometer, this._odometers, focus);
            _navOdometer.Count = this._odometers.Count;
            // The summary uses the latest month's closing with group separators: a last row
            // closing at 15200 shows as "15,200 km" in a culture that groups with commas.
            _navOdometer.Summary = this._odometers.LastOrDefault() is Odometer last
                ? $"Last: {last.Month:MMM yyyy}, {last.ClosingKM:n0} km" : "No readings yet";
            // The month shown and the checks read the readings too.
            this.RefreshMonth();
            this.ChecksLater();
        }

        private void BindClients(Client focus = null)
        {
            Rebind(_gridClients, this._clients, focus);
            _navClients.Count = this._clients.Count;
            // Count is every client, and the summary counts only those with Use set: seven clients
            // with five of them in use show 7 and "5 business".
            _navClients.Summary = $"{this._clients.Count(c => c.Use)} business";
        }

        private void BindExcluded(ExcludedDate focus = null)
        {
            Rebind(_gridExcluded, this._excluded, focus);
            _navExcluded.Count = this._excluded.Count;
            // Every excluded date is passed with its reason each time the list is bound.
            _calendar.MarkDates(this._excluded.Select(
                d => (d.ExDate, d.Reason)));

            // Dates are compared without their time, so an entry earlier today still counts as
            // next. The list is newest first, so it is re-sorted ascending to find the soonest
            // one. With no such date the summary is null.
            var next = this._excluded.Where(d => d.ExDate.Date >= DateTime.Today)
                .OrderBy(d => d.ExDate).FirstOrDefault();
            _navExcluded.Summary = next is null ? null : $"Next: {next.ExDate:ddd d MMM}, {next.Reason}";
            this.ChecksLater();
        }

        /// <summary>
        /// Put new data in, keeping the row that was focused.
        /// </summary>
        private static void Rebind<T>(StratumGrid grid, List<T> list, T focus)
            where T : class
        {
            // An explicit focus wins. Otherwise the row is read before DataSource changes, because
            // replacing the source can move the focus. It is found again by reference, so it must
            // be the very object held in the list.
            var was = focus ?? grid.GetRow(grid.FocusedRowHandle) as T;
            // The grid gets a copy, so adding to or removing from the field list only shows after
            // the next rebind. A grid that already shows these very rows keeps them, and with them
            // its current cell, highlighted rows and scroll: it only repaints their values.
            if (grid.DataSource is List<T> shown && shown.SequenceEqual(list))
            {
                grid.Invalidate();
            }
            else
            {
                grid.DataSource = list.ToList();
            }

            // Nothing to refocus, as with an empty grid or no focused row.
            if (was is null)
            {
                return;
            }

            // Row handles 0 to RowCount-1 are searched by reference. If the row is gone (deleted,
            // for example), focus stays wherever the grid put it.
            for (var i = 0; i < grid.RowCount; i++)
            {
                if (ReferenceEquals(grid.GetRow(i), was))
                {
                    grid.FocusedRowHandle = i;
                    break;
                }
            }
        }

        /// <summary>Whatever is highlighted, or the focused row if nothing is highlighted.</summary>
        private static List<T> SelectedOf<T>(StratumGrid grid)
            where T : class
        {
            // OfType drops any handle that gives no T. On an empty grid the result is an empty
            // list, which the delete commands treat as nothing to do.
            var list = grid.GetSelectedRows().Select(grid.GetRow).OfType<T>().ToList();
            if (list.Count == 0 && grid.GetRow(grid.FocusedRowHandle) is T focused)
            {
                list.Add(focused);
            }

            return list;
        }

        private static T FocusedOf<T>(StratumGrid grid)
            where T : class =>
            grid.GetRow(grid.FocusedRowHandle) as T;

        /// <summary>
        /// A cell that has been typed in is saved there and then, so closing the window
        /// cannot lose it.
        /// </summary>
        private void SaveEdit(StratumGrid grid, int rowHandle, string field)
        {
            // A handle with no row, or a row of another type, is not saved.
            if (grid.GetRow(rowHandle) is not PersistentObject row)
            {
                return;
            }

            try
            {
                var dirty = new List<PersistentObject> { row };

                // A closing on one month is an opening for the next
                if (row is Odometer odo && field == nameof(Odometer.ClosingKM))
                {
                    // The next month is found by exact equality with Month.AddMonths(1), which
                    // works because months are stored as the first of the month. If one month's
                    // closing is typed as 15200, the next month's opening becomes 15200 and both
                    // rows are saved.
                    var next = this._odometers.FirstOrDefault(o => o.Month == odo.Month.AddMonths(1));
                    if (next is not null && next.OpeningKM != odo.ClosingKM)
                    {
                        next.OpeningKM = odo.ClosingKM;
                        dirty.Add(next);
                    }
                }

                // Save gets one list per runtime type, so each call holds rows of a single table.
                foreach (var table in dirty.GroupBy(c => c.GetType()))
                {
                    this._db.Save(table.ToList());
                }
                // The edited row is repainted straight away; the full rebind waits for the queued
                // call below.
                grid.Invalidate();
                // The list is bound again once the grid has closed its edit, so that its summary, the
                // calendar's marks, the month shown, the captions and the checks follow the change.
                this.BeginInvoke(() =>
                {
                    if (row is Odometer) this.BindOdometer();
                    else if (row is Client) this.BindClients();
                    else if (row is ExcludedDate) this.BindExcluded();
                    this.UpdateCaptions();
                });
                this.Status("Saved");
            }
            catch (Exception ex)
            {
                // After the error is shown, everything is reloaded from the database, so the grid
                // drops the value that could not be saved.
                this.Error("Saving the change", ex);
                try
                {
                    this.ReloadAll();
                }
                catch
                {
                    // the store is no good either: what is on screen is the best we have
                }
            }
        }

        private void AddMonth()
        {
            var last = this._odometers.LastOrDefault();
            // The first month ever is the first of the current month. After that it is the month
            // following the last one, which depends on the list being oldest first.
            var month = last is null ? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) : last.Month.AddMonths(1);

            // Opening and closing both start at the last closing (or 0), so the new month shows no
            // distance until its closing is typed.
            var row = new Odometer
            {
                Month = month,
                OpeningKM = last?.ClosingKM ?? 0m,
                ClosingKM = last?.ClosingKM ?? 0m,
            };
            // It is saved before it is added, so a failed save leaves the list and grid as they
            // were.
            this._db.Save(row);
            this._odometers.Add(row);
            // Passing the row focuses it, so the editor below opens on the new month.
            this.BindOdometer(row);

            this.ShowList(_navOdometer);
            // The column lookup can give null, and then no editor is opened.
            var closing = _gridOdometer.Columns[nameof(Odometer.ClosingKM)];
            if (closing is not null)
            {
                _gridOdometer.ShowEditor(_gridOdometer.FocusedRowHandle, closing);
            }
        }

        private void DeleteMonths()
        {
            var rows = SelectedOf<Odometer>(_gridOdometer);
            if (rows.Count == 0)
            {
                return;
            }
            // At most 12 months are listed, as yyyy/MM, followed by an ellipsis. With 15 selected,
            // 12 appear and the button reads "Delete 15".
            if (!this.Confirm(
                $"Delete {Count(rows.Count, "month")} from the database?{Environment.NewLine}{Environment.NewLine}" +
                $"{string.Join(", ", rows.Take(12).Select(r => r.Month.ToString("yyyy/MM")))}{(rows.Count > 12 ? ", …" : "")}" +
                $"{Environment.NewLine}{Environment.NewLine}Their sheets in the logbook stay.",
                $"Delete {rows.Count}"))
            {
                return;
            }

            // Rows are removed from the database first and then from the field list, before the
            // grid is rebound.
            this._db.Delete(rows);
            this._odometers.RemoveAll(rows.Contains);
            this.BindOdometer();
            this.Status($"Deleted {Count(rows.Count, "month")}");
        }

        /// <summary>
        /// Paste copied ranges in to the odometer grid: a date and a reading on each line.
        /// </summary>
        private void OnOdometerKeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl+V outside a cell editor is taken, so pasting while typing in a cell still
            // goes to the editor.
            if (!e.Control || e.KeyCode != Keys.V || this._gridOdometer.IsEditing)
            {
                return;
            }
            var text = Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            // Handled is set only once the clipboard has text, so an empty clipboard leaves the
            // key to the grid.
            e.Handled = true;

            this.Guard(() =>
            {
                var changed = new HashSet<Odometer>();
                // Each line needs at least two tab-separated cells, as copied from a spreadsheet
                // range. Lines that do not parse, such as a header row, are skipped silently.
                foreach (var line in text.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
                {
                    var cells = line.Split('\t');
                    // The reading is parsed in the current culture. In a culture that groups with
                    // commas, "15,200" gives 15200.
                    if (cells.Length < 2 || !DateTime.TryParse(cells[0].Trim(), out var month) ||
                        !decimal.TryParse(cells[1].Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var km))
                    {
                        continue;
                    }

                    // Any day in a month maps to its first, to match stored months. If several
                    // lines fall in the same month, the last one wins, and the HashSet counts that
                    // row once.
                    month = new DateTime(month.Year, month.Month, 1);
                    var row = this._odometers.FirstOrDefault(o => o.Month == month);
                    if (row is null)
                    {
                        row = new Odometer { Month = month };
                        // New months are appended at the end, out of order, which is why the list
                        // is sorted below.
                        this._odometers.Add(row);
                    }
                    row.ClosingKM = km;
                    changed.Add(row);
                }

                if (changed.Count == 0)
                {
                    this.Status("Nothing to paste: copy two columns, a date and a reading");
                    return;
                }

                // each month opens where the month before it closed
                this._odometers = this._odometers.OrderBy(o => o.Month).ToList();
                // Rows whose opening moves are added to changed, so they are saved with the pasted
                // ones.
                ChainOpenings(changed);

                this._db.Save(changed.ToList());
                this.BindOdometer();
                this.Status($"Pasted {Count(changed.Count, "reading")}");
            });
        }

        /// <summary>Each month opens where the one before closed, where the one before is known.</summary>
        private void ChainOpenings(HashSet<Odometer> changed)
        {
            // Only neighbours exactly one month apart are chained; after a gap, the later month
            // keeps its own opening. Closings are never changed here, so one forward pass is
            // enough.
            for (var i = 1; i < this._odometers.Count; i++)
            {
                var prior = this._odometers[i - 1];
                var row = this._odometers[i];
                if (row.Month == prior.Month.AddMonths(1) && row.OpeningKM != prior.ClosingKM)
                {
                    row.OpeningKM = prior.ClosingKM;
                    changed.Add(row);
                }
            }
        }

        /// <summary>
        /// Readings from workbooks. The review shows what was found and where it came from,
        /// and nothing is saved before it is approved.
        /// </summary>
        private Task ImportReadingsAsync()
        {
            using (var dialog = new OpenFileDialog { Multiselect = true })
            {
                dialog.Title = "Odometer readings";
                dialog.Filter = "Excel workbooks (*.xlsx)|*.xlsx|All files (*.*)|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    // All the work runs on the UI thread; the returned task is always already
                    // complete.
                    return Task.CompletedTask;
                }

                var readings = WorkbookImport.ReadOdometerReadings(dialog.FileNames);
                if (readings.Count == 0)
                {
                    this.Info("No readings were found: each row needs a date and then a reading.");
                    return Task.CompletedTask;
                }
                this.ImportReadings(readings);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// The review dialog runs modally, so a test drives the import end to end by
        /// returning <see cref="DialogResult.OK" /> from it.
        /// </summary>
        internal Func<OdometerReviewDialog, DialogResult> ReviewForTest { get; set; }

        private void ImportReadings(List<WorkbookImport.Reading> readings)
        {
            // Review rows are copied from the readings; the dialog's Import flag picks which of
            // them are applied.
            var rows = readings.Select(r => new OdometerReviewDialog.Row
            {
                Month = r.Month, Km = r.Km, Source = r.Source,
            }).ToList();

            using (var review = new OdometerReviewDialog(rows))
            {
                // The test hook replaces ShowDialog. Any result but OK drops the import, and
                // nothing has changed yet.
                if ((this.ReviewForTest?.Invoke(review) ?? review.ShowDialog(this)) != DialogResult.OK)
                {
                    return;
                }
            }

            // before keeps the same objects in their old order, and prior keeps their readings,
            // because Apply may change existing rows in place and add new ones to updated.
            var before = this._odometers.ToList();
            var prior = before.ToDictionary(o => o, o => (o.OpeningKM, o.ClosingKM));
            var updated = this._odometers.ToList();

            // Only the rows ticked in the review are passed to Apply, as month and km pairs. Its
            // result is the set of rows to save.
            var saved = OdometerImport.Apply(updated, rows.Where(r => r.Import).Select(r => (r.Month, r.Km)));

            try
            {
                this._db.Save(saved.ToList());
            }
            catch
            {
                // put the new months and the chained openings back, so the grid and the
                // database still agree
                foreach (var (row, (opening, closing)) in prior)
                {
                    row.OpeningKM = opening;
                    row.ClosingKM = closing;
                }
                // The old list object goes back, so months Apply added disappear from the grid.
                this._odometers = before;
                this.BindOdometer();
                // The failure is rethrown, so the caller still sees it.
                throw;
            }

            // The field list is switched only after the save succeeds.
            this._odometers = updated;
            this.BindOdometer();
            this.Status($"Imported {Count(saved.Count, "month")}");
        }

        /// <summary>
        /// Workbooks dropped anywhere on the window but the sheet view: a logbook gives its
        /// clients or is opened, any other workbook is mapped to odometer readings.
        /// </summary>
        private void AcceptDrops(Control control)
        {
            // Returning here also leaves the sheet view's child controls unwired, because the
            // recursion below is never reached.
            if (ReferenceEquals(control, _sheet))
            {
                // the sheet view drops sheets own way
                return;
            }

            control.AllowDrop = true;
            // The copy cursor shows only when at least one .xlsx or .csv file is dragged.
            control.DragEnter += (_, e) => e.Effect = DroppedFiles(e.Data) is { Length: > 0 } ? DragDropEffects.Copy : DragDropEffects.None;
            control.DragDrop += (_, e) =>
            {
                var files = DroppedFiles(e.Data);
                if (files is { Length: > 0 })
                {
                    // asking what it is a logbook for must not hold the drag loop open
                    this.BeginInvoke(() => this.Guard(() => this.DropFiles(files)));
                }
            };

            // Drag events go to the control under the cursor, so every descendant present at this
            // point is wired the same way.
            foreach (Control child in control.Controls)
            {
                this.AcceptDrops(child);
            }
        }

        private static string[] DroppedFiles(IDataObject data) =>
            (data?.GetData(DataFormats.FileDrop) as string[])?.Where(f => f.EndsWith(".xlsx") || f.EndsWith(".csv")).ToArray();

        internal void DropFiles(string[] files)
        {
            // While _busy is set, a drop does nothing.
            if (this._busy)
            {
                return;
            }

            foreach (var file in files)
            {
                // Files are handled one at a time. A logbook gets a question instead of the
                // mapping dialog.
                if (ImportTable.IsLogbook(file))
                {
                    var how = this.Choose(
                        $"{Path.GetFileName(file)} is a logbook.",
                        ["Take its clients", "Open it", "Cancel"]);
                    // Choose gives the index of the button pressed; closing the window counts as
                    // the last button, Cancel. Opening goes ahead only if AskToSave returns true.
                    if (how == 0)
                    {
                        this.TakeClients([file]);
                    }
                    else if (how == 1 && this.AskToSave())
                    {
                        this.Do("Opening the workbook", () => this.Open(file));
                    }
                    continue;
                }

                // Tables without rows are left out, and a file with none left is reported and
                // skipped.
                var tables = ImportTable.Read(file).Where(t => t.Rows.Count > 0).ToList();
                if (tables.Count == 0)
                {
                    this.Info($"{Path.GetFileName(file)} has nothing in it to import.");
                    continue;
                }

                using (var dialog = new ImportMappingDialog(file, tables))
                {
                    if ((this.MappingForTest?.Invoke(dialog) ?? dialog.ShowDialog(this)) != DialogResult.OK
                        || dialog.Readings.Count == 0)
                    {
                        continue;
                    }

                    // Each file's readings go through their own review and save.
                    this.ImportReadings(dialog.Readings);
                }
            }
        }

        /// <summary>The dialog a test answers in someone's place.</summary>
        internal Func<ImportMappingDialog, DialogResult> MappingForTest { get; set; }

        /// <summary>The buttons a test answers a dropped logbook's question with.</summary>
        internal Func<string, string[], int> ChoiceForTest { get; set; }

        /// <summary>A question with buttons rather than Yes and No, returning the one pressed.</summary>
        private int Choose(string text, string[] buttons)
        {
            // The test hook answers without building any window.
            if (this.ChoiceForTest is not null)
            {
                return this.ChoiceForTest(text, buttons);
            }

            using (var ask = new StratumForm
            {
                Text = "SARS Logbook",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(460, 120),
            })
            {
                var question = new StratumLabel
                {
                    Text = text,
                    Dock = DockStyle.Fill,
                    Padding = new Padding(14),
                    WordWrap = true,
                };

                var panel = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 46,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(8),
                };

                // Defaults to the last button, so closing the window with its title-bar button
                // returns the last index.
                var chosen = buttons.Length - 1;
                // Buttons are added last first into a right-to-left flow, so on screen they read
                // left to right in the order given.
                for (var i = buttons.Length - 1; i >= 0; i--)
                {
                    // A copy per pass, so each click handler sets its own index and not the loop
                    // variable's final value.
                    var index = i;
                    var button = new StratumButton { Text = buttons[i], AutoSize = true, MinimumSize = new Size(90, 30) };
                    button.Click += (_, _) =>
                    {
                        chosen = index;
                        ask.Close();
                    };
                    panel.Controls.Add(button);
                }

                // The label is added before the panel. Docking lays out the later-added panel
                // first, so the label fills what the bottom panel leaves.
                ask.Controls.Add(question);
                ask.Controls.Add(panel);
                ask.ShowDialog(this);
                return chosen;
            }
        }

        // -------- commands
        private void QuickTrip()
        {
            using (var dialog = new QuickTripDialog(this._settings, new MapService(null)))
            {
                dialog.ShowDialog(this);
                // Nothing is saved unless the dialog added at least one client.
                if (dialog.Added.Count == 0)
                {
                    return;
                }

                this._db.Save(dialog.Added);
                this._clients.AddRange(dialog.Added);
                // The last client added gets the focus.
                this.BindClients(dialog.Added[^1]);
                this.ShowList(_navClients);
                this.Status(dialog.Added.Count == 1 ? $"Added {dialog.Added[0].Name}." : $"Added {dialog.Added.Count} clients.");
            }
        }

        private void AddClient()
        {
            // A new client counts as business at once, because Use is true.
            var row = new Client { Origin = "Home Office", ReturnTo = "Home Office", Name = "New client", Use = true };
            this._db.Save(row);
            this._clients.Add(row);
            this.BindClients(row);

            this.ShowList(_navClients);
            var name = _gridClients.Columns[nameof(Client.Name)];
            if (name is not null)
            {
                _gridClients.ShowEditor(_gridClients.FocusedRowHandle, name);
            }
        }

        private void DeleteClients()
        {
            var rows = SelectedOf<Client>(_gridClients);
            if (rows.Count == 0)
            {
                return;
            }
            // Up to 10 names are listed, one per line, then an ellipsis.
            if (!this.Confirm(
                $"Delete {Count(rows.Count, "client")}?{Environment.NewLine}{Environment.NewLine}" +
                $"{string.Join(Environment.NewLine, rows.Take(10).Select(c => c.Name))}{(rows.Count > 10 ? Environment.NewLine + "…" : "")}",
                $"Delete {rows.Count}"))
            {
                return;
            }

            // As with months, rows are removed from the database first, then from the list, then
            // the grid is rebound.
            this._db.Delete(rows);
            this._clients.RemoveAll(rows.Contains);
            this.BindClients();
            this.Status($"Deleted {Count(rows.Count, "client")}");
        }

        private void ImportClients()
        {
            using (var dialog = new OpenFileDialog { Multiselect = true })
            {
                dialog.Title = "Old logbooks to take clients from";
                // Only .xlsx files are offered here, unlike the readings import, which also allows
                // all files.
                dialog.Filter = "Excel workbooks (*.xlsx)|*.xlsx";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                this.TakeClients(dialog.FileNames);
            }
        }
    }
}
