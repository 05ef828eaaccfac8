using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Data;
using SARSLogbook.Logic;
using Stratumworx.Sheets;
using Stratumworx.UI;
using Stratumworx.UI.Grid;

namespace SARSLogbook.Forms;

/// <summary>The logbook window: the lists and the odometer on the left, the month's sheet in the middle, a Ribbon across the top in the shape of the app's tasks.</summary>
public sealed partial class MainForm : StratumRibbonForm
{
   /// <summary>The open workbook, for the tests.</summary>
   internal Workbook? Book => _book;

   /// <summary>The settings, for the tests.</summary>
   internal AppSettings Settings => _settings;

   /// <summary>The band's parts, for the tests.</summary>
   internal IEnumerable<StratumStatusPanel> StatusPanels => _status.Panels;

   /// <summary>The shared zoom control in the band's right, for the tests.</summary>
   internal StratumZoomBar ZoomBar => _zoom;

   /// <summary>The sheet view, for the tests.</summary>
   internal StratumSheetView SheetView => _sheet;

   /// <summary>The formula bar at the sheet's head, for the tests.</summary>
   internal StratumFormulaBar? FormulaBar => _formulaBar;

   /// <summary>The File tab's save button, for the tests.</summary>
   internal StratumRibbonButton SaveButton => _btnSave;

   /// <summary>The Logbook tab's shuffle parts, for the tests.</summary>
   internal StratumRibbonButton ShuffleButton => _btnShuffle;

   /// <summary>The Logbook tab's create parts, for the tests.</summary>
   internal StratumRibbonButton CreateButton => _btnCreate;

   /// <summary>The Logbook tab's summary button, for the tests.</summary>
   internal StratumRibbonButton SummaryButton => _btnSummary;

   /// <summary>Hide the print page, back to the workbook.</summary>
   internal void ClosePrint() => ShowPrint(false);

   /// <summary>Open the print page, on what it is to print, without printing yet: the tests.</summary>
   internal void OpenPrint(PrintWhat what)
   {
      // Set before the page is shown, so it opens on this content.
      _printWhat = what;
      ShowPrint(true);
   }

   /// <summary>The month on the sheet, for the tests.</summary>
   internal LogbookMonth? MonthShown => ShownMonthQuiet();

   /// <summary>
   /// Runs a change to a ribbon toggle with _syncing raised, so the toggle's CheckedChanged handler
   /// ignores it. The finally lowers the flag even if the change throws; otherwise every later
   /// click on the toggles would be ignored.
   /// </summary>
   private void Sync(Action set)
   {
      _syncing = true;
      try { set(); }
      finally { _syncing = false; }
   }

   private void TglNavigation_CheckedChanged(object? sender, EventArgs e)
   {
      // A change made through Sync stops here, so the settings are only written for a click by the
      // user.
      if (_syncing) return;
      _nav.Visible = _tglNavigation.Checked;
      _settings.NavigationHidden = !_nav.Visible;
   }

   private void TglCalendar_CheckedChanged(object? sender, EventArgs e)
   {
      if (_syncing) return;
      _side.Collapsed = !_tglCalendar.Checked;
   }

   private void BtnResetLayout_Click(object? sender, EventArgs e)
   {
      if (!Confirm("Put the window back as it was designed?" + Environment.NewLine + Environment.NewLine
                 + "The lists' width, their columns, the navigation pane and the calendar go back to how they started. Your data is not touched.",
                 "Reset"))
         return;
      // Only grids with a designed layout on record are put back; the others keep theirs.
      foreach (var (grid, name) in Grids())
         if (_designedLayouts.TryGetValue(name, out var layout))
            grid.RestoreLayout(layout);
      // Clearing the saved layouts stops them from being applied again at the next start.
      _settings.GridLayouts.Clear();
      // A fresh AppSettings supplies the default splitter distance.
      _settings.SplitterDistance = new AppSettings().SplitterDistance;
      _nav.Visible = true;
      _nav.Collapsed = false;
      _settings.NavigationHidden = false;
      // Set through Sync because the pane and the setting are already set above; the handler would
      // only repeat that work.
      Sync(() => _tglNavigation.Checked = true);
      _side.Collapsed = false;
      FitSplit();
      // Saved once, after every part of the reset has been set.
      _settings.Save();
      Status("Layout reset");
   }

   private void BuildBackstage()
   {
      var stage = this.Backstage;

      stage.AddPage("Start", BuildStartPage(),
         StratumImages.Get("home", 16)).Description =
         "Your recent logbooks, with their tax year and business share. Double-click one to open it.";

      // Each Backstage button stands in for a ribbon button. It clicks only while that button is
      // enabled, and shows in bold to match its enabled state.
      void Button(string text, StratumRibbonButton source, bool begin = false) => stage.AddButton(text, b =>
      {
         if (source.Enabled) source.PerformClick();
      }, bold: b => b.Enabled = source.Enabled, beginGroup: begin);

      Button("New Logbook…", _btnNewLogbook, begin: true);
      Button("Open…", _btnOpen);
      Button("Save", _btnSave, begin: true);
      Button("Save As…", _btnSaveAs);
      Button("Export PDF…", _btnExportPdf);
      Button("Print…", _btnPrint);

      var options = stage.AddPage("Options", BuildOptionsPage(), StratumImages.Get("clear-settings", 16));
      options.Description = "How SARS Logbook works for you. Changes take effect at once.";
      options.BeginGroup = true;
      var about = stage.AddPage("About", BuildAboutPage(),
         StratumImages.Get("about", 16));

      _groupView.Visible = false;

      var themeButton = new StratumRibbonButton("Theme")
      {
         ImageName = "appearance",
         ToolTip = "Choose how SARS Logbook looks"
      };
      themeButton.Click += (s, e) => OpenBackstage("Options", null, left: 40);
      Ribbon.TitleBarItems.Add(themeButton);

      var aboutButton = new StratumRibbonButton("About")
      {
         ImageName = "about-info",
         ToolTip = "SARS Logbook's version, the user guide and the tutorial"
      };
      aboutButton.Click += (s, e) => OpenBackstage("About", about, right: 48);
      Ribbon.TitleBarItems.Add(aboutButton);

      stage.OpenChanged += (s, e) =>
      {
         // The recent list is refilled every time the Backstage opens, so a logbook opened or
         // saved since then shows up.
         if (stage.IsOpen) FillRecent();                     // the recent logbooks, when it opens
      };
   }

   // -- The start page: what the Backstage File button opens with ---------

   private Control BuildStartPage()
   {
      var page = new Panel { BackColor = StratumTheme.WindowBack };

      var actions = new FlowLayoutPanel
      {
         Dock = DockStyle.Top, Height = 44,
         BackColor = StratumTheme.WindowBack,
      };
      var newLogbook = new StratumButton
      {
         Text = "New Logbook…", ImageName = "book",
         Width = 150, Height = 32,
      };
      newLogbook.Click += (_, _) =>
      {
         // The Backstage closes before the command runs, as OpenRecent does.
         Backstage.Close();
         _btnNewLogbook.PerformClick();
      };
      var open = new StratumButton
      {
         Text = "Open…", ImageName = "open",
         Width = 110, Height = 32,
      };
      open.Click += (_, _) =>
      {
         Backstage.Close();
         _btnOpen.PerformClick();
      };
      actions.Controls.Add(newLogbook);
      actions.Controls.Add(open);

      _recentGrid = new StratumGrid
      {
         Dock = DockStyle.Fill,
         Name = "_recentGrid",
      };
      _recentGrid.Columns.AddRange(
      [
         new StratumGridColumn { FieldName = nameof(RecentRow.Name), Caption = "Logbook", Width = 330 },
         new StratumGridColumn { FieldName = nameof(RecentRow.TaxYear), Caption = "Tax year", Width = 190 },
         new StratumGridColumn { FieldName = nameof(RecentRow.Business), Caption = "Business", Width = 80 },
         new StratumGridColumn { FieldName = nameof(RecentRow.Opened), Caption = "Last opened", Width = 130,
                                 FormatString = "d MMM yyyy HH:mm" },
         new StratumGridColumn { FieldName = nameof(RecentRow.Folder), Caption = "Folder", Width = 320 },
         // The path is kept off the screen.
         new StratumGridColumn { FieldName = nameof(RecentRow.Path), Visible = false },
      ]);
      _recentGrid.RowDoubleClick += (_, e) => OpenRecent(e.RowHandle);

      _recentEmpty = new StratumLabel
      {
         Dock = DockStyle.Top, Height = 28,
         Text = "No logbook opened yet: New Logbook starts one, Open finds one.",
         Visible = false,
      };

      // Fill first, then the strips above: docked controls keep the order they were added in otherwise.
      page.Controls.Add(_recentGrid);
      // Docked controls lay out from the last added to the first, so actions, added last, takes
      // the very top, the empty label sits under it, and the grid fills what is left.
      page.Controls.Add(_recentEmpty);
      page.Controls.Add(actions);
      return page;
   }

   // -- The options page ---------------------------------------------------

   /// <summary>The autosave interval, for the tests to read.</summary>
   internal StratumSpin? OptionAutosave { get; private set; }

   /// <summary>The versions kept per workbook, for the tests to read.</summary>
   internal StratumSpin? OptionBackups { get; private set; }

   /// <summary>The start-page switch on File's page, for the tests to read.</summary>
   internal StratumCheck? OptionStartPage { get; private set; }

   /// <summary>The folder box on File's page, for the tests to read.</summary>
   internal StratumTextBox? OptionFolder { get; private set; }

   private Control BuildOptionsPage()
   {
      var grid = new TableLayoutPanel
      {
         Dock = DockStyle.Top, AutoSize = true,
         ColumnCount = 3,
         Padding = new Padding(0, 6, 0, 0),
      };
      grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
      grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340));
      grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

      void AddOption(string label, Control control, Control? extra = null, string? note = null)
      {
         // The post-increment gives the new row's index and grows the table by one.
         int row = grid.RowCount++;
         grid.Controls.Add(new StratumLabel { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
         grid.Controls.Add(control, 1, row);
         if (extra is not null) grid.Controls.Add(extra, 2, row);
         if (note is not null)
         {
            // The note goes on its own row under the control, in the control's column.
            row = grid.RowCount++;
            grid.Controls.Add(new StratumLabel { Text = note, AutoSize = true }, 1, row);
         }
      }

      OptionFolder = new StratumTextBox { Width = 330, Text = _settings.DefaultFolder ?? "" };
      // Blank or whitespace-only text is stored as null, which the note explains as the open
      // logbook's folder. Other text is trimmed.
      OptionFolder.Leave += (_, _) =>
      {
         _settings.DefaultFolder = string.IsNullOrWhiteSpace(OptionFolder.Text) ? null : OptionFolder.Text.Trim();
         _settings.Save();
      };
      var browse = new StratumButton { Text = "Browse…", Width = 90, Height = 26 };
      browse.Click += (_, _) =>
      {
         using var dialog = new FolderBrowserDialog { ShowNewFolderButton = true };
         if (dialog.ShowDialog(this) != DialogResult.OK) return;
         OptionFolder.Text = dialog.SelectedPath;
         // A folder picked here is written to the box and the settings, and saved at once.
         _settings.DefaultFolder = dialog.SelectedPath;
         _settings.Save();
      };
      AddOption("Open and New start in", OptionFolder, browse, "Empty: the open logbook's folder.");

      // The range is 0 to 60 minutes, and 0 means no recovery copy.
      OptionAutosave = new StratumSpin { Width = 80, Minimum = 0, Maximum = 60, Value = _settings.AutosaveMinutes };
      OptionAutosave.ValueChanged += (_, _) =>
      {
         _settings.AutosaveMinutes = (int)OptionAutosave.Value;
         _settings.Save();
         StartAutosave();
      };
      AddOption("Recovery copy every (minutes)", OptionAutosave, null,
                "While there are unsaved changes. 0 for none.");

      // The range is 0 to 50 versions.
      OptionBackups = new StratumSpin { Width = 80, Minimum = 0, Maximum = 50, Value = _settings.BackupCount };
      OptionBackups.ValueChanged += (_, _) =>
      {
         _settings.BackupCount = (int)OptionBackups.Value;
         _settings.Save();
      };
      var open = new StratumButton { Text = "Open the folder", Width = 130, Height = 26 };
      open.Click += (_, _) =>
      {
         // A folder that does not exist yet, the default one too, gets the message instead: the
         // shell cannot open it. Under Mono, whose shell would run the folder itself, it goes to the
         // desktop's opener.
         if (Directory.Exists(Safety.Root))
            Process.Start(Type.GetType("Mono.Runtime") is null ? new ProcessStartInfo(Safety.Root) { UseShellExecute = true }
               : new ProcessStartInfo("xdg-open", $"\"{Safety.Root}\"") { UseShellExecute = false });
         else Info("No saved versions yet.");
      };
      AddOption("Saved versions kept per logbook", OptionBackups, open,
                "Kept before each save, in " + (Safety.Root == LogbookSafety.DefaultRoot ? "%AppData%\\SARSLogbook." : "the folder set for it."));

      var theme = new StratumCombo { Width = 160 };
      foreach (var palette in StratumTheme.Palettes)
         theme.Items.Add(palette.Name);
      theme.Items.Add("High contrast");
      theme.Items.Add("System");
      // An unknown saved theme gives IndexOf -1, which falls back to the first item.
      theme.SelectedIndex = Math.Max(0, theme.Items.IndexOf(_settings.Theme));
      theme.SelectedIndexChanged += (_, _) =>
      {
         // The setting is written before Apply is called, and saved after it.
         _settings.Theme = (string)theme.SelectedItem!;
         StratumTheme.ApplyByName(_settings.Theme);
         _settings.Save();
      };
      AddOption("Theme", theme);

      var accent = new StratumCheck { Text = "Use Windows' accent colour", AutoSize = true, Checked = _settings.UseWindowsAccent };
      accent.CheckedChanged += (_, _) =>
      {
         _settings.UseWindowsAccent = accent.Checked;
         StratumTheme.UseWindowsAccent = accent.Checked;
         StratumTheme.Apply();
         _settings.Save();
      };
      AddOption("Accent colour", accent);

      var density = new StratumCombo { Width = 160 };
      foreach (var name in Enum.GetNames<StratumDensity>()) density.Items.Add(name);
      // The same fallback applies: an unknown saved density shows the first name.
      density.SelectedIndex = Math.Max(0, density.Items.IndexOf(_settings.Density));
      density.SelectedIndexChanged += (_, _) =>
      {
         _settings.Density = (string)density.SelectedItem!;
         // Only the setting is saved here; the note says the density takes effect from the next
         // start.
         _settings.Save();
      };
      AddOption("Rows and boxes", density, null, "Compact fits more; Comfortable is roomier. From the next start.");

      OptionStartPage = new StratumCheck
      {
         Text = "Open on the File tab's start page",
         AutoSize = true, Checked = _settings.StartOnFilePage,
      };
      OptionStartPage.CheckedChanged += (_, _) =>
      {
         _settings.StartOnFilePage = OptionStartPage.Checked;
         _settings.Save();
      };
      AddOption("When SARS Logbook opens", OptionStartPage);

      var page = new Panel { BackColor = StratumTheme.WindowBack };
      page.Controls.Add(grid);
      return page;
   }

   private void FillAbout()
   {
      if (_aboutText is null) return;
      // The wording depends on where the lists are kept: a file beside the workbook, or the
      // database.
      bool file = _db is LogbookFile;
      // Describe's text is HTML-encoded because the label renders HTML.
      _aboutText.Text = $@"<b>{AppInfo.Title}</b><br><br>A SARS travel logbook: odometer readings, clients and excluded dates in {(file ? "a lists file beside the workbook" : "the database")}, one sheet per month in the workbook.<br>Private kilometres are never logged.<br><br>{(file ? "Lists: " : "Database: ")}{System.Net.WebUtility.HtmlEncode(_db.Describe())}<br><br><a href=""https://logbook.example/logbook-guide.html"">User guide</a> · <a href=""https://logbook.example/logbook-tutorial-guide.html"">Tutorial</a>";
   }

   private Control BuildAboutPage()
   {
      _aboutText = new StratumLabel { Dock = DockStyle.Fill, AllowHtml = true, WordWrap = true, TextAlign = ContentAlignment.TopLeft };
      FillAbout();

      // The application's own icon at its 64px size.
      Bitmap? iconBitmap = null;
      // If the icon cannot be read for any reason, the page is shown without it.
      try
      {
         var path = Environment.ProcessPath;
         if (path is not null)
         {
            // The icon is disposed here; ToBitmap gives a separate bitmap for the picture to keep.
            using var ico = Icon.ExtractIcon(path, 0, 64);
            iconBitmap = ico?.ToBitmap();
         }
      }
      catch
      {
         // The page goes without the icon.
      }

      var page = new Panel { Dock = DockStyle.Fill };
      page.Controls.Add(_aboutText);
      // Added after the text, so the picture docks at the top and the text fills below it.
      if (iconBitmap is not null)
         page.Controls.Add(new PictureBox
         {
            Dock = DockStyle.Top, Height = 80, Image = iconBitmap,
            SizeMode = PictureBoxSizeMode.Normal,
            BackColor = Color.Transparent,
         });
      return page;
   }

   // -- The recent logbooks: the File page's list --------------------------

   /// <summary>One row of the recent list.</summary>
   internal sealed class RecentRow
   {
      public RecentRow(string name, string taxYear, string business, DateTime opened,
                       string folder, string path)
         => (Name, TaxYear, Business, Opened, Folder, Path) = (name, taxYear, business, opened, folder, path);

      public string Name { get; }
      public string TaxYear { get; }
      public string Business { get; }
      public DateTime Opened { get; }
      public string Folder { get; }
      public string Path { get; }
   }

   /// <summary>The recent logbooks as the page shows them, the least recent last; a missing one stays, to be taken off when opened: the test's seam over the machine's settings file.</summary>
   internal List<RecentRow> RecentRows() => _settings.RecentLogbooks.Select(r => new RecentRow(
      System.IO.Path.GetFileName(r.Path),
      r.TaxYear is { } y ? TaxYear.NameOf(y) : "No months yet",
      r.BusinessShare is { } share ? share.ToString("P0", System.Globalization.CultureInfo.CurrentCulture) : "",
      r.LastOpened,
      System.IO.Path.GetDirectoryName(r.Path) ?? "",
      r.Path)).ToList();

   private void FillRecent()
   {
      var rows = RecentRows();
      _recentGrid.DataSource = rows;
      // Only one of the grid and the empty-list label is ever visible.
      _recentGrid.Visible = rows.Count > 0;
      _recentEmpty.Visible = rows.Count == 0;
   }

   private void OpenRecent(int rowHandle)
   {
      // A handle that gives no RecentRow, such as one off the rows, does nothing.
      if (_recentGrid.GetRow(rowHandle) is not RecentRow row) return;
      // A missing file is dropped by its path, the settings are saved, and the list is refilled,
      // so the row does not come back.
      if (!File.Exists(row.Path))
      {
         Info($@"{row.Name} is no longer in {row.Folder}. It is taken off the list.");
         _settings.RecentLogbooks.RemoveAll(r => r.Path == row.Path);
         _settings.Save();
         FillRecent();
         return;
      }
      // If the user cancels the question about unsaved changes, nothing opens and the Backstage
      // stays open.
      if (!AskToSave()) return;
      Backstage.Close();
      Do("Opening the workbook", () => Open(row.Path));
   }

   /// <summary>Remember the open workbook as it stands now: its year, its share, its place at the top of recents, and what it starts on next time. The year and share are not read at a plain stop: the one quick reading is at the start, and this one on a save.</summary>
   private void RememberBook()
   {
      var path = _book?.FilePath;
      // A workbook never saved has no path, and one shown from a .pdf is not kept among the recent
      // logbooks.
      if (path is null || path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return;
      _settings.Remember(new RecentLogbook
      {
         Path = path,
         TaxYear = TaxYear.OfSheets(_book!.Sheets.Select(s => s.Name)),
         BusinessShare = BusinessShareOfBook(),
         LastOpened = DateTime.Now,
      });
      _settings.Save();
   }

   /// <summary>The share of the odometer that the months' kilometres say: from the months read, so it agrees right after a create. Null with no kilometres at all.</summary>
   internal decimal? BusinessShareOfBook()
   {
      // With no logbook or no workbook, there is no share to give.
      if (_logbook is null || _book is null) return null;
      decimal total = 0, business = 0;
      foreach (var o in _odometers)
      {
         var month = _logbook.Read(o);
         // A month with no reading or no kilometres adds nothing to either sum.
         if (month is null || month.TotalKm <= 0) continue;
         total += month.TotalKm;
         business += month.BusinessLogged;
      }
      // For example, 800 business of 1,000 km plus 200 of 500 km gives 1,000 / 1,500, about 0.667.
      // A zero total gives null rather than dividing by zero.
      return total > 0 ? business / total : null;
   }

   private void WriteToolTips()
   {
      SetTip(_btnChecks, "Checks",
         "What SARS would query in this tax year: odometer gaps and readings that go backwards, months without a sheet, trips on excluded days, twice-logged legs, business over the odometer. Double-click one to go to it.");
      // The title is short now that it is a button in the Logbook tab; what it is, is here.
      SetTip(_btnSummary, "Summary",
         "The tax year at a glance: each month's kilometres, business kilometres and share, the year so far, and a chart, on the print page to print or save as a PDF. It is the cover page of the whole book's print, and never added to the book.");
      SetTip(_btnCreate, "Create Logbook", "Fill a sheet for each selected month with business trips up to 80% of its kilometres. Existing sheets for those months are replaced.");
      SetTip(_btnAddMonth, "Add Month", "Add the month after the last one to the odometer list, opening on its closing reading.");
      SetTip(_btnDeleteMonths, "Delete Months", "Delete the selected months from the database. Their sheets in the logbook stay.");
      SetTip(_btnComplete, "Complete", "Move the trips to fresh working days and draw the sheet again with its totals, ready to save.");
      SetTip(_btnAddTrip, "Add Trip", "Add a visit to the selected business client on a free working day of the month shown. Double-clicking a client does the same.");
      SetTip(_btnShuffle, "Shuffle Dates", "Move the month's trips to other working days, chosen at random.");
      SetTip(_btnSortDates, "Sort by Date", "Put the month's legs in date order, so a day's legs sit together; the odometer readings follow.");
      SetTip(_btnImportReadings, "Import Readings", "Read odometer readings from workbooks, check them, then set the months' openings and closings.");
      SetTip(_btnQuickTrip, "Quick Trip", "Add a client trip by where you start, the company and where you end. The map works out the kilometres; Home and Office are saved the first time you use them.");
      SetTip(_btnAddClient, "Add Client", "Add a client to the list, ready to name.");
      SetTip(_btnDeleteClients, "Delete Clients", "Delete the selected clients.");
      SetTip(_btnImportClients, "Import from Logbooks", "Take the clients from old logbook workbooks, leaving out any already in the list.");
      SetTip(_btnHolidays, "Add Public Holidays", "Add South Africa's public holidays for every year the odometer covers, as excluded dates.");
      SetTip(_btnAddExcluded, "Add Date", "Add a day no trip may fall on, such as leave.");
      SetTip(_btnDeleteExcluded, "Delete Dates", "Delete the selected excluded dates.");
      SetTip(_btnTheme, "Theme", "The app's colours: Light, Blue, Dark, or System to follow Windows. Remembered for next time.");
      SetTip(_tglNavigation, "Navigation", "Show or hide the navigation pane on the left.");
      SetTip(_tglCalendar, "Calendar", "Show the calendar beside the sheet, or fold it to its strip.");
      SetTip(_btnResetLayout, "Reset Layout", "Put the lists' width, their columns and the panes back as they were designed.");
      SetTip(_btnSave, "Save", "Save the logbook workbook.", "Ctrl+S");
      SetTip(_btnSaveAs, "Save As", "Save under another name, as .xlsx, or the sheet shown as .pdf.");
      SetTip(_btnExportPdf, "Export PDF", "The month shown as a PDF: landscape, on one page.");
      SetTip(_btnPrint, "Print", "The month as pages: preview, printer and PDF. Escape goes back to the sheet.", "Ctrl+P");
      SetTip(_btnOpen, "Open", "Open another logbook workbook.", "Ctrl+O");
      SetTip(_btnNewLogbook, "New Logbook", "Start the next tax year's workbook, next to this one. SARS Logbook opens it from then on.");
      // The Logbook tab's month tools are the same commands as the File menu's: one tip each serves both.
      foreach (var (tool, source) in MonthTools()) _tips[tool] = _tips[source];
      foreach (var (item, (title, text, keys)) in _tips)
         item.ToolTip = Tip(title, text, keys);
   }

   /// <summary>The month tools, as the Logbook tab's buttons against the File menu's commands of the same name and work.</summary>
   private IEnumerable<(StratumRibbonButton Tool, StratumRibbonButton Source)> MonthTools() => new[]
   {
      (_btnToolAddTrip, _btnAddTrip),
      (_btnToolShuffle, _btnShuffle),
      (_btnToolSortDates, _btnSortDates),
      (_btnToolComplete, _btnComplete),
      (_btnToolExportPdf, _btnExportPdf),
   };

   /// <summary>A tip in Stratumworx's structure: bold title, the shortcut in its own colour, the meaning, and what is missing when it is greyed. Escapes the one character that would open a tag.</summary>
   internal static string Tip(string title, string text, string? keys = null, string? why = null)
      => $"<b>{Escape(title)}</b>{(keys is null ? "" : "   <color=disabled>" + keys + "</color>")}" +
         $"<br>{Escape(text)}" +
         (why is null ? "" : $"<br><br><i>{Escape(why)}</i>");

   /// <summary>
   /// Only the two tag brackets are escaped: "a&lt;b" becomes "a&amp;lt;b".
   /// </summary>
   private static string Escape(string s) => s.Replace("<", "&lt;").Replace(">", "&gt;");

   private void SetState(StratumRibbonItem item, bool enabled, string why)
   {
      item.Enabled = enabled;
      // An item with no recorded tip only changes its Enabled state; its tooltip stays as it was.
      if (_tips.TryGetValue(item, out var tip))
         item.ToolTip = Tip(tip.Title, tip.Text, tip.Keys, why: enabled ? null : why);
   }

   /// <summary>Ctrl+S saves, Ctrl+O opens, Ctrl+P prints, but only when the ribbon is in normal use: with its key tips showing, Ctrl again is the ribbon's own key and goes to it. And never while a pass of work is up.</summary>
   protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
   {
      // While the ribbon's key tips are showing, the keys go to base unchanged so the ribbon gets
      // its own Ctrl.
      if (!Ribbon.KeyTipsShown)
      {
         var action = keyData switch
         {
            Keys.Control | Keys.S => _btnSave,
            Keys.Control | Keys.O => _btnOpen,
            Keys.Control | Keys.P => _btnPrint,
            _ => null,
         };
         if (action is not null)
         {
            // Returns true even when the button is greyed or work is running, so the shortcut is
            // used up here rather than passed on to the base handling.
            if (action.Enabled && !_busy) action.PerformClick();
            return true;
         }
      }
      return base.ProcessCmdKey(ref msg, keyData);
   }

   // -- The commands -------------------------------------------------------

   private void BtnCreate_Click(object? sender, EventArgs e)
   {
      // A null plan means the question was cancelled, and nothing is created.
      var plans = AskCreateLogbook();
      if (plans is not null)
         DoOnSheet("Creating the logbook", () => CreateLogbook(plans));
   }

   private async void BtnImportReadings_Click(object? sender, EventArgs e)
      => await Do("Importing readings", ImportReadingsAsync);

   private void BtnAddMonth_Click(object? sender, EventArgs e) => Guard(AddMonth);
   private void BtnDeleteMonths_Click(object? sender, EventArgs e) => Guard(DeleteMonths);
   private void BtnAddTrip_Click(object? sender, EventArgs e) => DoOnSheet("Adding the trip", AddTrip);

   private void BtnSortDates_Click(object? sender, EventArgs e)
   {
      _sheet.CommitEdit();          // so a date still in a box is what gets sorted
      DoOnSheet("Sorting by date", () => SortByDate(quiet: false));
   }

   private void BtnShuffle_Click(object? sender, EventArgs e)
   {
      // With no plan, nothing is shuffled.
      var plan = PreviewChange(complete: false);
      if (plan is not null) DoOnSheet("Shuffling dates", () => Shuffle(plan));
   }

   private void BtnComplete_Click(object? sender, EventArgs e)
   {
      // With no plan, the month is left as it is.
      var plan = PreviewChange(complete: true);
      if (plan is not null) DoOnSheet("Completing the month", () => Complete(plan));
   }

   private void BtnAddClient_Click(object? sender, EventArgs e) => Guard(AddClient);
   private void BtnDeleteClients_Click(object? sender, EventArgs e) => Guard(DeleteClients);

   private void BtnImportClients_Click(object? sender, EventArgs e)
      => Guard(ImportClients);   // old workbooks' clients, then the list re-read

   private async void BtnHolidays_Click(object? sender, EventArgs e)
      => await Do("Fetching public holidays", AddHolidaysAsync);

   private void BtnAddExcluded_Click(object? sender, EventArgs e) => Guard(AddExcludedDate);
   private void BtnDeleteExcluded_Click(object? sender, EventArgs e) => Guard(DeleteExcluded);

   private void BtnSave_Click(object? sender, EventArgs e) => Do("Saving", () => SaveWorkbook(saveAs: false));
   private void BtnSaveAs_Click(object? sender, EventArgs e) => Do("Saving", () => SaveWorkbook(saveAs: true));
   private void BtnExportPdf_Click(object? sender, EventArgs e) => Do("Exporting the PDF", () => ExportPdf());

   private void BtnPrint_Click(object? sender, EventArgs e)
   {
      // Print works as a toggle: while the page is up, it closes straight away without going
      // through Do.
      if (_printShowing) { ShowPrint(false); return; }
      Do("Opening the print page", () => ShowPrint(true));
   }
}
