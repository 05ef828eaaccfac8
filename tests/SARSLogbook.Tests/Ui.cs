using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using SARSLogbook.Forms;
using Stratumworx.UI;
using Stratumworx.UI.Grid;

// One UI thread runs every test body, and a body waiting in a modal window would run another's in
// its loop: the tests take their turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SARSLogbook.Tests;

/// <summary>
/// The tests' windows live on one thread with a message loop, as the program's do; each test body
/// runs there. A modal window is answered by finding it among the open forms.
/// </summary>
internal static class Ui
{
    private static readonly Form Host;

    /// <summary>The answers still waiting for their window; a test's are dropped when it ends.</summary>
    private static readonly List<System.Windows.Forms.Timer> Waiting = [];

    static Ui()
    {
        // Mono's file dialog opens on the Desktop when its last folder is gone, and refuses every
        // name while it is in a folder that doesn't exist.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.GetTempPath());
        using var ready = new ManualResetEventSlim();
        Form? host = null;
        var thread = new Thread(() =>
        {
            host = new Form();
            _ = host.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Host = host!;
    }

    public static void Run(Action body) => Run(() => { body(); return 0; });

    public static T Run<T>(Func<T> body)
    {
        Exception? error = null;
        T result = default!;
        Host.Invoke((Action)(() =>
        {
            try { result = body(); }
            catch (Exception e) { error = e; }
            finally
            {
                foreach (var timer in Waiting) timer.Dispose();
                Waiting.Clear();
            }
        }));
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        return result;
    }

    /// <summary>Lets the loop run until the condition holds; false when the time ran out.</summary>
    public static bool Pump(Func<bool> until, int milliseconds = 10000)
    {
        var end = DateTime.Now.AddMilliseconds(milliseconds);
        Application.AddMessageFilter(KeysFirst);
        try
        {
            while (!until())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }
        finally { Application.RemoveMessageFilter(KeysFirst); }
    }

    /// <summary>
    /// Mono's DoEvents hands a key straight to its window, where its loop first offers it to the window's own key
    /// handling (Tab, Enter and the arrows in a grid, say); so does the pump.
    /// </summary>
    private static readonly IMessageFilter KeysFirst = new KeyFilter();

    private sealed class KeyFilter : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m) => m.Msg is >= 0x100 and <= 0x106
            && Control.FromHandle(m.HWnd)?.PreProcessControlMessage(ref m) == PreProcessControlState.MessageProcessed;
    }

    /// <summary>Once a window of the kind shows (a modal one included), the answer runs on it.</summary>
    public static void Answer<TForm>(Action<TForm> answer, Func<TForm, bool>? which = null) where TForm : Form
    {
        var timer = Wait();
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.OfType<TForm>().LastOrDefault(f => f.Visible && (which?.Invoke(f) ?? true));
            if (form is null) return;
            timer.Stop();
            answer(form);
        };
    }

    private static System.Windows.Forms.Timer Wait()
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        Waiting.Add(timer);
        timer.Start();
        return timer;
    }

    /// <summary>Presses the button of that text on the next window that has one, a message box say.</summary>
    public static void Press(string button) =>
        Answer<Form>(f => Find<Button>(f, b => b.Text == button)!.PerformClick(), f => Find<Button>(f, b => b.Text == button) != null);

    /// <summary>Answers the next file dialog (Mono's own window) with the path, typed in and Open or Save pressed.</summary>
    public static void ChooseFile(string path)
    {
        Form? dialog = null;
        var timer = Wait();
        timer.Tick += (_, _) =>
        {
            dialog ??= Application.OpenForms.OfType<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == "DialogForm");
            if (dialog is null) return;
            if (dialog.IsDisposed || !dialog.Visible) { timer.Stop(); return; }
            // Mono's dialog may not take the click until it is wholly shown, so it is answered until it closes.
            Find<ComboBox>(dialog, c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown)!.Text = path;
            Find<Button>(dialog, b => b.Text is "Open" or "Save")!.PerformClick();
        };
    }

    /// <summary>The ribbon's button whose text starts so, on whichever page.</summary>
    public static StratumRibbonButton Button(MainForm form, string text) => form.Ribbon.Pages.SelectMany(p => p.Groups)
        .SelectMany(g => g.Items).OfType<StratumRibbonButton>().First(b => b.Text.StartsWith(text, StringComparison.Ordinal));

    /// <summary>A double-click on a grid's row, as the grid's cells raise it.</summary>
    public static void DoubleClick(StratumGrid grid, int row)
    {
        grid.FocusedRowHandle = row;
        typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Find<DataGridView>(grid, _ => true), [new DataGridViewCellEventArgs(0, row)]);
    }

    /// <summary>Types into the grid's open cell and leaves it, keeping what was typed.</summary>
    public static void Type(StratumGrid grid, string text)
    {
        Find<DataGridView>(grid, _ => true)!.EditingControl.Text = text;
        grid.CloseEditor(true);
    }

    /// <summary>
    /// Keys typed on the window, in SendKeys' notation, as a user's keys arrive: they wait for the message loop. With no
    /// window manager nothing makes the window active, so it is named the active one on the display first, as one would.
    /// </summary>
    public static void Key(Form form, string keys)
    {
        var display = XOpenDisplay(IntPtr.Zero);
        var window = form.Handle;
        XChangeProperty(display, XDefaultRootWindow(display), XInternAtom(display, "_NET_ACTIVE_WINDOW", false), (IntPtr)33, 32, 0, ref window, 1);
        XCloseDisplay(display);
        Pump(() => form.ContainsFocus);
        SendKeys.Send(keys);
    }

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] private static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, ref IntPtr data, int count);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

    public static T? Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            if (child is T hit && match(hit)) return hit;
            if (Find(child, match) is { } deeper) return deeper;
        }
        return null;
    }
}
