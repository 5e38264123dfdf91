// Test helper: runs the program's own MainForm in a temporary application folder (with the built
// assets beside it, as the build puts them beside the exe), pumps its messages, finds its controls
// by their text, reads its Activity Log, and answers the modal dialogs it opens while recording their
// texts. It also starts built programs as processes of their own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

public sealed class MainFormHarness : IDisposable
{
    public readonly string AppDirectory;
    public MainForm Form;
    public readonly List<string> DialogTexts = new List<string>();
    /// <summary>While set, modal dialogs are left to the test.</summary>
    public bool HoldDialogs;
    /// <summary>When set, a question with a Yes button is answered Yes rather than OK.</summary>
    public bool AnswerYes;
    private readonly Timer dialogAnswerer = new Timer();

    public MainFormHarness()
    {
        AppDirectory = Path.Combine(Path.GetTempPath(), "gqn-form-" + Guid.NewGuid().ToString("N"));
        CopyDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets"), Path.Combine(AppDirectory, "assets"));
        dialogAnswerer.Interval = 100;
        dialogAnswerer.Tick += delegate { AnswerDialogs(); };
        dialogAnswerer.Start();
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        foreach (string folder in Directory.GetDirectories(source)) CopyDirectory(folder, Path.Combine(target, Path.GetFileName(folder)));
    }

    /// <summary>Creates and shows the main window as Main does, then lets its Shown work run.</summary>
    public MainForm Open()
    {
        Form = new MainForm(AppDirectory, "", false, false, false);
        Form.Show();
        Pump(600);
        return Form;
    }

    public static void Pump(int milliseconds)
    {
        Stopwatch watch = Stopwatch.StartNew();
        do
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        } while (watch.ElapsedMilliseconds < milliseconds);
    }

    /// <summary>Closes every other open form (a modal dialog) with its first button, recording its texts.</summary>
    private void AnswerDialogs()
    {
        if (HoldDialogs) return;
        List<Form> openForms = new List<Form>();
        foreach (Form open in Application.OpenForms) openForms.Add(open);
        foreach (Form open in openForms)
        {
            if (open == Form || open is MainForm || !open.Modal) continue;
            List<string> texts = new List<string>();
            foreach (Control control in All<Control>(open)) if (!(control is Button) && !string.IsNullOrWhiteSpace(control.Text)) texts.Add(control.Text);
            DialogTexts.Add(string.Join(" | ", texts.ToArray()));
            bool hasYes = false;
            foreach (Button button in All<Button>(open)) if (button.DialogResult == DialogResult.Yes) hasYes = true;
            open.DialogResult = AnswerYes && hasYes ? DialogResult.Yes : DialogResult.OK;
        }
    }

    /// <summary>A running process stands for the game: its row is selected.</summary>
    public ProcessItem SelectGame(Process game)
    {
        ProcessItem item = GameItem(game);
        Select(item);
        return item;
    }

    /// <summary>The row goes into the application list as RefreshProcessList would put it (Mono lists none), and is selected.</summary>
    public ComboBox Select(ProcessItem item)
    {
        foreach (ComboBox games in All<ComboBox>(Form))
        {
            if (games.Items.Count == 0 || !"Start a game or application, then select it here".Equals(games.Items[0])) continue;
            games.Items.Add(item);
            games.SelectedItem = item;
            Pump(300);
            return games;
        }
        throw new InvalidOperationException("No application list.");
    }

    public string LogText()
    {
        foreach (TextBox box in All<TextBox>(Form)) if (box.Multiline && box.ReadOnly) return box.Text;
        return "";
    }

    /// <summary>Pumps until the Activity Log holds the text (some entries come from background threads), and returns the log.</summary>
    public string WaitForLog(string text)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!LogText().Contains(text) && watch.ElapsedMilliseconds < 8000) Pump(50);
        Assert.Contains(text, LogText());
        return LogText();
    }

    /// <summary>Starts a built exe as a process of its own (through mono off Windows).</summary>
    public static Process StartProgram(string exe, string arguments)
    {
        bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        ProcessStartInfo start = new ProcessStartInfo(windows ? exe : "mono", (windows ? "" : "\"" + exe + "\" ") + arguments);
        start.UseShellExecute = false;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        return Process.Start(start);
    }

    public static ProcessItem GameItem(Process game)
    {
        return new ProcessItem { ProcessId = game.Id, ProcessName = game.ProcessName, WindowTitle = "Queue game",
            StartUtcTicks = game.StartTime.ToUniversalTime().Ticks, ExecutablePath = ProgramIdentity.FromProcess(game) };
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            T match = child as T;
            if (match != null) yield return match;
            foreach (T inner in All<T>(child)) yield return inner;
        }
    }

    /// <summary>The control of type T whose text is exactly the given text.</summary>
    public T Find<T>(string text) where T : Control
    {
        foreach (T control in All<T>(Form)) if (control.Text == text) return control;
        throw new InvalidOperationException("No " + typeof(T).Name + " with text \"" + text + "\".");
    }

    public void Dispose()
    {
        dialogAnswerer.Stop();
        dialogAnswerer.Dispose();
        if (Form != null && !Form.IsDisposed)
        {
            Form.Close();
            Pump(100);
            Form.Dispose();
        }
        try { Directory.Delete(AppDirectory, true); } catch { }
    }
}
