/*
 * Drives the main window's shell: options and theme, the navigation and calendar panes, keyboard
 * shortcuts, button tips and the File page's recent list. It goes through public members,
 * reflection on private ones, and files written in each test's own folder. Settings the form saves
 * are reread with AppSettings.LoadFrom to prove each choice outlasts the window. The theme is
 * process-wide, so tests that change it run inside Themed, which puts back Light. PATH and
 * XDG_CONFIG_HOME are changed only around single steps and restored in finally blocks.
 */
using System.Reflection;
using ClosedXML.Excel;
using SARSLogbook.Forms;
using Stratumworx.UI;

namespace SARSLogbook.Tests;

/// <summary>The window's shell: the options and the theme, the panes, the keys, the captions, and the File page's start list.</summary>
public class ShellTests
{
    /// <summary>
    /// Private instance members, reached by reflection for MainForm's key handler, autosave timer
    /// and recent-file opener.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

    private static StratumRibbonButton TitleButton(MainForm form, string text) =>
        form.Ribbon.TitleBarItems.OfType<StratumRibbonButton>().Single(b => b.Text == text);

    private static IEnumerable<StratumRibbonItem> ViewItems(MainForm form) =>
        form.Ribbon.Pages.Single(p => p.Text == "View").Groups.SelectMany(g => g.Items);

    private static StratumRibbonToggle CalendarToggle(MainForm form) => ViewItems(form).OfType<StratumRibbonToggle>().Single(t => t.Text == "Calendar");

    /// <summary>
    /// Calls the private ProcessCmdKey with an empty message. True means the form handled the keys.
    /// </summary>
    private static bool Key(MainForm form, Keys keys) =>
        (bool)typeof(MainForm).GetMethod("ProcessCmdKey", Hidden)!.Invoke(form, [new Message(), keys])!;

    /// <summary>
    /// Writes a real xlsx through ClosedXML with one sheet, March 2025, holding text in A1.
    /// </summary>
    private static string Workbook(Logbook logbook, string name)
    {
        using var book = new XLWorkbook();
        book.AddWorksheet("March 2025").Cell(1, 1).Value = "Logbook";
        book.SaveAs(logbook.PathOf(name));
        return logbook.PathOf(name);
    }

    /// <summary>The theme's state is the whole program's: each test puts it back.</summary>
    private static void Themed(Action body)
    {
        try { Ui.Run(body); }
        finally { Ui.Run(() => { StratumTheme.UseWindowsAccent = false; StratumTheme.Apply(StratumTheme.Light); }); }
    }

    [Fact]
    public void The_options_page_saves_each_choice_and_puts_it_to_work() => Themed(() =>
    {
        // The saved versions go to the default folder, under a configuration folder of the test's own.
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        using var logbook = new Logbook(settle: s =>
        {
            s.SafetyFolder = null;
            // The config folder points at the settings folder only while the form starts. It is
            // restored straight after, so the safety folders root at SARSLogbook under the test
            // folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetDirectoryName(s.FilePath));
        });
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var form = logbook.Form;
        // The autosave timer is private and is read through reflection.
        var autosave = (System.Windows.Forms.Timer)typeof(MainForm).GetField("_autosave", Hidden)!.GetValue(form)!;

        TitleButton(form, "Theme").PerformClick();
        Assert.Equal("Options", form.Backstage.SelectedPage?.Title);
        Ui.Find<StratumCombo>(form, c => c.Items.Contains("High contrast"))!.SelectedItem = "Dark";
        Ui.Find<StratumCheck>(form, c => c.Text.Contains("accent"))!.Checked = true;
        form.OptionAutosave!.Value = 1;
        form.OptionBackups!.Value = 3;

        Assert.Equal("Dark", StratumTheme.CurrentChoice);
        Assert.Equal(StratumTheme.Dark.WindowBack, StratumTheme.WindowBack);
        Assert.True(StratumTheme.UseWindowsAccent);
        // One autosave minute becomes an interval of 60,000 ms.
        Assert.Equal((true, 60000), (autosave.Enabled, autosave.Interval));
        form.OptionAutosave.Value = 0;
        // Zero minutes stops the timer rather than setting a zero interval.
        Assert.False(autosave.Enabled);
        var saved = AppSettings.LoadFrom(logbook.Settings.FilePath);
        // The settings file holds every choice, with autosave at its last value, 0.
        Assert.Equal(("Dark", true, 0, 3), (saved.Theme, saved.UseWindowsAccent, saved.AutosaveMinutes, saved.BackupCount));

        // Open the folder hands it to the desktop's opener: here one that writes down what it was given. The
        // default folder, before a save has made it, gives the message instead.
        var root = logbook.PathOf("SARSLogbook");
        Assert.Equal(root, form.SafetyFolders.Root);
        var opener = logbook.PathOf("xdg-open");
        // The fake opener writes its argument to a .part file and then renames it, so the .txt
        // appears only once it is complete.
        File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" > \"$0.part\" && mv \"$0.part\" \"$0.txt\"\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{opener}\"").WaitForExit();
        var said = "";
        Ui.Answer<Form>(box => { said = Ui.Find<Label>(box, _ => true)!.Text; box.Close(); }, f => f.GetType() == typeof(StratumForm));
        var path = Environment.GetEnvironmentVariable("PATH");
        // The test folder goes first on PATH, so the fake xdg-open is found before any other.
        Environment.SetEnvironmentVariable("PATH", logbook.Folder + ":" + path);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", logbook.Folder);
        try
        {
            Ui.Find<Button>(form, b => b.Text == "Open the folder")!.PerformClick();
            // Before the folder exists, the button shows a message and does not start the opener.
            Assert.Equal("No saved versions yet.", said);
            Directory.CreateDirectory(root);
            Ui.Find<Button>(form, b => b.Text == "Open the folder")!.PerformClick();
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config); }
        Assert.True(Ui.Pump(() => File.Exists(opener + ".txt")));
        // The opener was handed the root folder's path.
        Assert.Equal(root, File.ReadAllText(opener + ".txt").Trim());

        TitleButton(form, "About").PerformClick();
        Assert.Equal("About", form.Backstage.SelectedPage?.Title);
    });

    [Fact]
    public void The_theme_gallery_applies_and_keeps_a_choice_and_an_unknown_saved_one_falls_back_to_light() => Themed(() =>
    {
        using var logbook = new Logbook(settle: s => s.Theme = "Purple");
        // An unknown saved theme falls back to Light.
        Assert.Equal("Light", StratumTheme.CurrentChoice);

        Ui.Press("Blue");
        ViewItems(logbook.Form).OfType<StratumRibbonButton>().Single(b => b.Text == "Theme").PerformClick();
        Assert.True(Ui.Pump(() => StratumTheme.CurrentChoice == "Blue"));
        Assert.Equal("Blue", AppSettings.LoadFrom(logbook.Settings.FilePath).Theme);
        // The status bar names the chosen theme.
        Assert.Contains(logbook.Form.StatusPanels, p => p.Text == "Theme: Blue");
    });

    [Fact]
    public void The_pane_toggles_hide_and_fold_and_keep_so_at_the_next_start_and_Reset_Layout_brings_them_back() => Ui.Run(() =>
    {
        using var logbook = new Logbook();
        var form = logbook.Form;
        form.NavigationToggle.Checked = false;
        CalendarToggle(form).Checked = false;
        Assert.False(form.Navigation.Visible || form.Calendar.Visible);
        Assert.True(logbook.Settings.NavigationHidden && logbook.Settings.CalendarCollapsed);
        // Closing must save the pane state, since the second window is built from the settings
        // file alone.
        form.Close();

        using var again = new MainForm(logbook.Store, AppSettings.LoadFrom(logbook.Settings.FilePath)) { WindowState = FormWindowState.Normal };
        again.Show();
        Ui.Pump(() => again.Loaded);
        Assert.False(again.Navigation.Visible || again.Calendar.Visible || CalendarToggle(again).Checked);
        // The collapsed calendar's container narrows to a strip under 40 pixels rather than
        // disappearing.
        Assert.True(again.Calendar.Parent.Width < 40, "folded to a strip");

        Ui.Press("Reset");
        ViewItems(again).OfType<StratumRibbonButton>().Single(b => b.Text == "Reset Layout").PerformClick();
        Assert.True(again.Navigation.Visible && again.NavigationToggle.Checked && CalendarToggle(again).Checked && again.Calendar.Visible);
        var saved = AppSettings.LoadFrom(logbook.Settings.FilePath);
        // Reset Layout saves at once, with both flags back to false.
        Assert.False(saved.NavigationHidden || saved.CalendarCollapsed);
    });

    [Fact]
    public void Ctrl_S_saves_and_Ctrl_O_opens_but_not_while_the_key_tips_are_up() => Ui.Run(() =>
    {
        // The last workbook's folder, though the file is not there yet, is where the save dialog starts: Mono's own start, the desktop, may be missing.
        using var logbook = new Logbook(settle: s => s.WorkbookPath = Path.Combine(Path.GetDirectoryName(s.FilePath)!, "Saved.xlsx"));
        var form = logbook.Form;
        var saveAs = logbook.PathOf("Saved.xlsx");
        var open = Workbook(logbook, "Logbook 2025.xlsx");

        // Armed first, so that a save the key tips failed to stop is answered rather than left hanging.
        Ui.ChooseFile(saveAs);
        // Alt with Menu raises the key tips and counts as handled.
        Assert.True(Key(form, Keys.Menu | Keys.Alt) && form.Ribbon.KeyTipsShown);
        Assert.True(Key(form, Keys.Control | Keys.S));
        // While the tips are up, Ctrl+S only dismisses them: it is handled, but nothing is
        // written.
        Assert.False(form.Ribbon.KeyTipsShown || File.Exists(saveAs));

        Assert.True(Key(form, Keys.Control | Keys.S));
        // The second Ctrl+S saves to the armed path.
        Assert.True(Ui.Pump(() => form.Book?.FilePath == saveAs) && File.Exists(saveAs));

        Ui.ChooseFile(open);
        Key(form, Keys.Control | Keys.O);
        Assert.True(Ui.Pump(() => form.Book?.FilePath == open));
        // Opening a book whose sheet is March 2025 puts its tax year, March 2025 to February 2026,
        // in the status bar.
        Assert.Contains(form.StatusPanels, p => p.Text == "Tax year March 2025 to February 2026");
    });

    [Fact]
    public void A_greyed_button_says_why_in_its_tip_and_an_enabled_one_does_not() => Ui.Run(() =>
    {
        using var logbook = new Logbook();
        var form = logbook.Form;

        Assert.False(form.ShuffleButton.Enabled);
        // A disabled button's tip carries its reason in italic markup.
        Assert.Contains("<i>Show a month's sheet first", form.ShuffleButton.ToolTip);
        Assert.True(form.CreateButton.Enabled);
        Assert.DoesNotContain("<i>", form.CreateButton.ToolTip);
    });

    [Fact]
    public void The_start_list_shows_the_recent_logbooks_takes_off_a_missing_one_and_opens_one() => Ui.Run(() =>
    {
        string? path = null;
        using var logbook = new Logbook(settle: s =>
        {
            s.StartOnFilePage = true;
            // The first entry points into a folder that is never made. The second lies in the test
            // folder and carries a tax year and a business share.
            s.RecentLogbooks.Add(new RecentLogbook { Path = Path.Combine(Path.GetTempPath(), "gone", "Old.xlsx"), LastOpened = DateTime.Now });
            s.RecentLogbooks.Add(new RecentLogbook { Path = path = Path.Combine(Path.GetDirectoryName(s.FilePath)!, "Logbook 2025.xlsx"), TaxYear = new DateTime(2025, 3, 1), BusinessShare = 0.8m });
        });
        var form = logbook.Form;
        Workbook(logbook, "Logbook 2025.xlsx");
        var openRecent = typeof(MainForm).GetMethod("OpenRecent", Hidden)!;

        Assert.True(form.Backstage.IsOpen);
        Assert.Equal(new[] { "Old.xlsx", "Logbook 2025.xlsx" }, form.RecentRows().Select(r => r.Name));
        // The tax year column is built from the entry's TaxYear as a span from March to the next
        // February.
        Assert.Equal("March 2025 to February 2026", form.RecentRows()[1].TaxYear);

        Ui.Press("OK");
        // Opening the missing first entry raises a message, answered OK, and drops the entry from
        // the saved list.
        openRecent.Invoke(form, [0]);
        Assert.Equal(new[] { path }, AppSettings.LoadFrom(logbook.Settings.FilePath).RecentLogbooks.Select(r => r.Path));

        // After the drop, index 0 is the remaining logbook, which opens and closes the File page.
        openRecent.Invoke(form, [0]);
        Assert.True(Ui.Pump(() => form.Book?.FilePath == path));
        Assert.False(form.Backstage.IsOpen);
    });
}
