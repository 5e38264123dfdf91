/*
 * Defines the contracts and enums shared across the notifier, and the three parts that carry real
 * logic. LocalCommandInbox is a bounded, lock-guarded queue of launch commands from application or
 * helper peers. It round-trips each envelope through LocalCommandChannel and remembers recent
 * request ids, so a retry is answered without being queued twice. StartupCommandLine turns argv
 * into a GameLaunchCommand or a watcher flag and rejects anything malformed outright.
 * NativeChoiceFilter keeps one authoritative choice list and current choice per ComboBox and
 * rebuilds the native items from that state, listing only the alternatives while the drop-down is
 * open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

public interface IShellHookRegistration
{
    int RegisterMessage();
    bool RegisterWindow(IntPtr window);
    void DeregisterWindow(IntPtr window);
}

internal enum CapturePurpose
{
    Monitoring,
    Stage1Baseline,
    Stage2Baseline,
    Health
}

public enum CaptureWorkStatus
{
    Idle,
    Running,
    Completed,
    Failed,
    TimedOut
}

public interface IAudioMuteSession : IDisposable
{
    AudioMuteTarget Target { get; }
    string EndpointId { get; }
    string InstanceId { get; }
    bool TryGetMute(out bool mute);
    bool TrySetMute(bool mute);
}

public enum VisualObservation
{
    None,
    Rearmed,
    Signal
}

/// <summary>
/// All state is read and written under gate, so producers calling TryEnqueue and a consumer calling
/// TryTake may run on different threads.
/// </summary>
public sealed class LocalCommandInbox
{
    /// <summary>
    /// Only the most recent 128 accepted request ids are kept for duplicate detection; an id
    /// evicted from this window would be queued again if resent.
    /// </summary>
    private const int RememberedRequestCount = 128;
    private readonly object gate = new object();
    private readonly Queue<Entry> pending = new Queue<Entry>();
    /// <summary>
    /// Maps request id to the peer-kind-plus-encoding digest it was first accepted with.
    /// </summary>
    private readonly Dictionary<string, string> accepted =
        new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Arrival order of accepted ids, used to evict the oldest entry from accepted first.
    /// </summary>
    private readonly Queue<string> acceptedOrder = new Queue<string>();
    /// <summary>
    /// Once set by Close, it is never cleared, so every later TryEnqueue and TryTake returns false.
    /// </summary>
    private bool closed;

    private sealed class Entry
    {
        public LocalCommandEnvelope Envelope;
        public LocalCommandPeerKind Kind;
    }

    public int PendingCount { get { lock (gate) return pending.Count; } }

    /// <summary>
    /// Returns true when the command is queued now or is an exact retry of one already accepted.
    /// For example, resending id "r1" from the same peer kind with the same encoding returns true
    /// without queuing a second copy. The same id with a different payload or peer kind returns
    /// false.
    /// </summary>
    public bool TryEnqueue(LocalCommandEnvelope envelope, LocalCommandPeerKind kind)
    {
        if (kind != LocalCommandPeerKind.Application &&
            kind != LocalCommandPeerKind.Helper) {
            return false;
        }
        string encoded;
        LocalCommandEnvelope decoded;
        try {
            // Encoding and then decoding means the queued envelope is the decoded form rather than
            // the caller's object. Any exception from either step counts as rejection.
            encoded = LocalCommandChannel.Encode(envelope);
            if (!LocalCommandChannel.TryDecode(encoded, out decoded)) return false;
        } catch { return false; }
        // Helper peers may not send activate-only commands; only Application peers can.
        if (kind == LocalCommandPeerKind.Helper && decoded.Command.ActivateOnly) return false;
        // Prefixing the peer kind makes an identical payload from a different kind of peer compare
        // unequal.
        string digest = ((int)kind).ToString(CultureInfo.InvariantCulture) + ":" + encoded;
        lock (gate) {
            if (closed) return false;
            string existing;
            // The duplicate check runs before the pending limit, so a retry of an accepted request
            // still succeeds while the queue is full.
            if (accepted.TryGetValue(decoded.RequestId, out existing)) {
                return string.Equals(existing, digest, StringComparison.Ordinal);
            }
            // At most 16 commands wait at once; extra new requests are refused rather than
            // dropping older ones.
            if (pending.Count >= 16) return false;
            pending.Enqueue(new Entry { Envelope = decoded, Kind = kind });
            accepted.Add(decoded.RequestId, digest);
            acceptedOrder.Enqueue(decoded.RequestId);
            // Adding one id evicts at most one old id, so the window stays at
            // RememberedRequestCount.
            while (acceptedOrder.Count > RememberedRequestCount) {
                accepted.Remove(acceptedOrder.Dequeue());
            }
            return true;
        }
    }

    /// <summary>
    /// Takes commands first in, first out. When closed or empty, it returns false with a null
    /// envelope and Untrusted as the kind.
    /// </summary>
    public bool TryTake(out LocalCommandEnvelope envelope, out LocalCommandPeerKind kind)
    {
        lock (gate) {
            if (closed || pending.Count == 0) {
                envelope = null;
                kind = LocalCommandPeerKind.Untrusted;
                return false;
            }
            Entry entry = pending.Dequeue();
            envelope = entry.Envelope;
            kind = entry.Kind;
            return true;
        }
    }

    /// <summary>
    /// Queued commands are dropped and the remembered ids are forgotten.
    /// </summary>
    public void Close()
    {
        lock (gate) {
            closed = true;
            pending.Clear();
            accepted.Clear();
            acceptedOrder.Clear();
        }
    }
}

public enum LocalCommandPeerKind
{
    Untrusted,
    Application,
    Helper
}

public static class StartupCommandLine
{
    /// <summary>
    /// Matching ignores case, and the short and long spellings map to one key. Writing "-autogame"
    /// and then "--auto-game" therefore counts as a duplicate option.
    /// </summary>
    private static string OptionKey(string value)
    {
        switch (value.ToLowerInvariant()) {
            case "-autogame":
            case "--auto-game": return "game";
            case "-automonitor":
            case "--auto-monitor": return "monitor";
            case "-startminimized":
            case "--start-minimized": return "minimized";
            case "-mutegameonlaunch":
            case "--mute-game-on-launch": return "mute";
            case "-autogamepid": return "pid";
            case "-autogamestartutcticks": return "ticks";
            case "-autogamepath": return "path";
            case "-runlaunchwatcher": return "watcher";
            default: return null;
        }
    }

    /// <summary>
    /// Returns false for any malformed input, leaving command null. Every option except the
    /// standalone watcher switch takes exactly one following value. For example, {"--auto-game",
    /// "x.exe"} yields ProcessName "x.exe" with no managed launch fields.
    /// </summary>
    public static bool TryParse(string[] args, out GameLaunchCommand command, out bool runWatcher)
    {
        command = null;
        runWatcher = false;
        // With no arguments at all, the result is an activate-only command with an empty process
        // name.
        if (args == null || args.Length == 0) {
            command = new GameLaunchCommand { ActivateOnly = true, ProcessName = "" };
            return true;
        }
        // The watcher switch is accepted only as the sole argument; runWatcher is set and command
        // stays null.
        if (args.Length == 1 &&
            string.Equals(args[0], "-RunLaunchWatcher", StringComparison.OrdinalIgnoreCase)) {
            runWatcher = true; return true;
        }
        // Size limits apply before any parsing: at most 64 arguments, each at most 2048 characters
        // with no NUL, CR or LF, and at most 16384 characters in total.
        if (args.Length > 64) return false;
        int totalLength = 0;
        foreach (string arg in args) {
            if (arg == null || arg.Length > 2048 || arg.IndexOf('\0') >= 0 ||
                arg.IndexOf('\r') >= 0 || arg.IndexOf('\n') >= 0) return false;
            totalLength += arg.Length;
            if (totalLength > 16384) return false;
        }

        GameLaunchCommand result = new GameLaunchCommand();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        bool hasManaged = false, gameValueIsOption = false;
        for (int i = 0; i < args.Length; i++) {
            string key = OptionKey(args[i]);
            // An unknown token in an option position, or the watcher switch mixed with other
            // arguments, fails the whole parse.
            if (key == null || key == "watcher") return false;
            if (key == "pid" || key == "ticks" || key == "path") hasManaged = true;
            // A repeated key fails, and so does an option left without a following value; the
            // increment makes the loop skip over the value it consumes.
            if (!seen.Add(key) || ++i >= args.Length) return false;
            string value = args[i];
            if (key == "game") {
                // The 260-character limit is checked on the untrimmed value, and the trimmed value
                // is what gets stored.
                if (string.IsNullOrWhiteSpace(value) || value.Length > 260) return false;
                result.ProcessName = value.Trim();
                gameValueIsOption = OptionKey(value) != null;
            } else if (key == "path") {
                // A path starting with "-" is refused so that an option cannot stand in for the
                // path value.
                if (string.IsNullOrWhiteSpace(value) || value.StartsWith("-", StringComparison.Ordinal)) return false;
                result.ExecutablePath = value;
            } else if (key == "pid") {
                int pid;
                // NumberStyles.None allows digits only, with no sign, whitespace or separators. A
                // value of 0 is then refused explicitly.
                if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out pid) || pid <= 0) return false;
                result.ProcessId = pid;
            } else if (key == "ticks") {
                long ticks;
                // Ticks must fall within 1..DateTime.MaxValue.Ticks, so a later conversion to
                // DateTime cannot go out of range.
                if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out ticks) ||
                    ticks <= 0 || ticks > DateTime.MaxValue.Ticks) return false;
                result.StartUtcTicks = ticks;
            } else {
                bool enabled;
                // Boolean options accept exactly "1" or "0", or "true" or "false" in any case.
                if (value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)) enabled = true;
                else if (value == "0" || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)) enabled = false;
                else return false;
                if (key == "monitor") result.AutoMonitor = enabled;
                else if (key == "minimized") result.StartMinimized = enabled;
                else result.MuteGameOnLaunch = enabled;
            }
        }
        // A game name is mandatory for every non-empty command line.
        if (!seen.Contains("game")) return false;
        // The managed fields pid, ticks and path must all be given together. For example,
        // supplying -autogamepid 12 alone fails.
        if (hasManaged && (!seen.Contains("pid") || !seen.Contains("ticks") || !seen.Contains("path"))) return false;
        // A game value that itself spells a recognized option is accepted only when the managed
        // trio is also present.
        if (gameValueIsOption && !hasManaged) return false;
        command = result;
        return true;
    }
}

// Attached to a ComboBox; keeps the authoritative list of choices and the
// current choice, and mirrors them into the control's native items.
public sealed class NativeChoiceFilter
{
    /// <summary>
    /// Holds the filter weakly keyed by its ComboBox, so Attach returns the same instance for one
    /// control.
    /// </summary>
    private static readonly ConditionalWeakTable<ComboBox, NativeChoiceFilter> filters =
        new ConditionalWeakTable<ComboBox, NativeChoiceFilter>();

    private readonly ComboBox combo;
    private readonly List<UiChoice> choices = new List<UiChoice>();
    private UiChoice currentChoice;
    /// <summary>
    /// Re-entrancy guard: clearing items or setting SelectedIndex raises ComboBox events, which
    /// must not be handled as user actions.
    /// </summary>
    private bool rebuildingItems;
    /// <summary>
    /// True from DropDown until DropDownClosed. While it is set, programmatic updates change only
    /// managed state and leave the native items alone.
    /// </summary>
    private bool dropDownSession;
    /// <summary>
    /// Bumped on every change to the choices or the current choice, so the deferred repair after
    /// closing can detect newer updates.
    /// </summary>
    private int choiceRevision;

    private NativeChoiceFilter(ComboBox combo)
    {
        this.combo = combo;
        combo.DropDown += OnDropDown;
        combo.SelectionChangeCommitted += OnSelectionChangeCommitted;
        combo.DropDownClosed += OnDropDownClosed;
        // Dropping the table entry on dispose means Find returns null afterwards.
        combo.Disposed += delegate { filters.Remove(combo); };
    }

    public static NativeChoiceFilter Attach(ComboBox combo)
    {
        if (combo == null) throw new ArgumentNullException("combo");
        // The factory runs only when no filter exists yet, so repeated Attach calls never
        // subscribe the events twice.
        return filters.GetValue(combo, delegate(ComboBox control) { return new NativeChoiceFilter(control); });
    }

    public static NativeChoiceFilter Find(ComboBox combo)
    {
        NativeChoiceFilter probe;
        return combo != null && filters.TryGetValue(combo, out probe) ? probe : null;
    }

    public UiChoice CurrentChoice { get { return currentChoice; } }

    /// <summary>
    /// Null entries are skipped. An empty source leaves currentChoice null.
    /// </summary>
    public void SetChoices(IEnumerable<UiChoice> source, string selectedValue)
    {
        if (source == null) throw new ArgumentNullException("source");
        List<UiChoice> next = new List<UiChoice>();
        foreach (UiChoice choice in source) {
            // Defensive copies prevent caller mutation from changing an earlier
            // save/install/display decision made by the dialog.
            if (choice != null) next.Add(new UiChoice(choice.Value, choice.Display));
        }
        choices.Clear();
        choices.AddRange(next);
        // The selected value is matched ignoring case. If it is unmatched or null, the first
        // choice becomes current.
        currentChoice = FindChoice(selectedValue, true);
        choiceRevision++;
        // During an open drop-down, the rebuild is deferred to OnDropDownClosed, which rebuilds
        // from the new list.
        if (!dropDownSession && !combo.IsDisposed && !combo.Disposing) RebuildNativeItems(false);
    }

    public void SetChoice(string value)
    {
        currentChoice = FindChoice(value, true);
        choiceRevision++;
        if (!dropDownSession && !combo.IsDisposed && !combo.Disposing) AlignClosedSelection();
    }

    /// <summary>
    /// With the fallback turned off, an unmatched value returns null; OnSelectionChangeCommitted
    /// relies on this to ignore items not in the list.
    /// </summary>
    private UiChoice FindChoice(string value, bool useFirstAsFallback)
    {
        foreach (UiChoice choice in choices) {
            if (string.Equals(choice.Value, value, StringComparison.OrdinalIgnoreCase)) return choice;
        }
        return useFirstAsFallback && choices.Count > 0 ? choices[0] : null;
    }

    // Compare storage values only.
    private static bool SameChoice(UiChoice first, UiChoice second)
    {
        return first != null && second != null &&
            string.Equals(first.Value, second.Value, StringComparison.OrdinalIgnoreCase);
    }

    // -1 is true for alternatives-only dropdown mode and also the correct native
    // selectedIndex when every source row has been excluded. Never fall back to
    // row zero: that would be another current row.
    private void RebuildNativeItems(bool alternativesOnly)
    {
        if (rebuildingItems || combo.IsDisposed || combo.Disposing) return;
        rebuildingItems = true;
        combo.BeginUpdate();
        try {
            combo.Items.Clear();
            int selected = -1;
            foreach (UiChoice choice in choices) {
                // In alternatives mode the current row is left out. With choices A, B, C and B
                // current, the list shows A and C, and the index stays -1.
                if (alternativesOnly && SameChoice(choice, currentChoice)) continue;
                int index = combo.Items.Add(choice);
                if (!alternativesOnly && SameChoice(choice, currentChoice)) selected = index;
            }
            combo.SelectedIndex = selected;
        } finally {
            combo.EndUpdate();
            rebuildingItems = false;
        }
    }

    private void AlignClosedSelection()
    {
        // Skipped during a drop-down session, because the native list then lacks the current row
        // by design.
        if (rebuildingItems || dropDownSession || combo.IsDisposed || combo.Disposing) return;
        int selected = -1;
        for (int i = 0; i < combo.Items.Count; i++) {
            UiChoice choice = combo.Items[i] as UiChoice;
            if (SameChoice(choice, currentChoice)) { selected = i; break; }
        }

        // Programmatic change events are synchronous and the finally block
        // restores the guard before any later user interaction is possible.
        if (combo.SelectedIndex == selected) return;
        rebuildingItems = true;
        try { combo.SelectedIndex = selected; }
        finally { rebuildingItems = false; }
    }

    private void OnDropDown(object sender, EventArgs e)
    {
        // Starting the session before rebuilding keeps SetChoices and SetChoice from rewriting the
        // open list.
        if (rebuildingItems || dropDownSession) return;
        dropDownSession = true;
        // Only the alternatives are listed, so any row the user picks differs from the current
        // choice.
        RebuildNativeItems(true);
    }

    private void OnSelectionChangeCommitted(object sender, EventArgs e)
    {
        // Selections raised by the filter's own rebuild or alignment are not user commits.
        if (rebuildingItems) return;
        UiChoice visible = combo.SelectedItem as UiChoice;
        // The visible row is mapped back to the authoritative object by value. If the user picks C
        // from the open list {A, C}, C becomes current and the revision increases.
        UiChoice authoritative = visible == null ? null : FindChoice(visible.Value, false);
        if (authoritative == null) return;
        currentChoice = authoritative;
        choiceRevision++;
    }

    private void OnDropDownClosed(object sender, EventArgs e)
    {
        if (!rebuildingItems) {
            dropDownSession = false;
            // Restores the full list with the current row selected. In the example above, the
            // items become A, B, C and the selected index is 2.
            RebuildNativeItems(false);
        }

        // Another update may run after the close notification before this
        // marshaled continuation. Check the state again and skip the repair
        // when the choices changed in the meantime.
        if (!rebuildingItems && !combo.IsDisposed && !combo.Disposing && combo.IsHandleCreated) {
            // Snapshot the revision so the posted alignment runs only if nothing changed between
            // this handler and its continuation.
            int revision = choiceRevision;
            try {
                combo.BeginInvoke(new MethodInvoker(delegate {
                    if (!combo.IsDisposed && !combo.Disposing && combo.IsHandleCreated &&
                        !dropDownSession && revision == choiceRevision) {
                        AlignClosedSelection();
                    }
                }));
            } catch (InvalidOperationException) { }
        }
    }
}
