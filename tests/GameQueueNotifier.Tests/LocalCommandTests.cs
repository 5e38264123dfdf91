// Jobs 2 and 3: the startup command line, the local command channel and its inbox, the server,
// the single-instance lease and binding a launch to its live process. A small probe program,
// compiled beside the test assembly, holds the lease as another copy of GQN would.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp;
using Xunit;

public class LocalCommandTests
{
    private static bool Parses(params string[] args)
    {
        GameLaunchCommand command;
        bool watcher;
        bool ok = StartupCommandLine.TryParse(args, out command, out watcher);
        // Whatever the arguments, a command comes back exactly when parsing succeeds outside
        // watcher mode.
        Assert.Equal(ok && !watcher, command != null);
        return ok;
    }

    [Fact]
    public void StartupCommandLineReadsEveryOptionAndAlias()
    {
        GameLaunchCommand command;
        bool watcher;
        // No arguments give an activate-only command with an empty process name.
        Assert.True(StartupCommandLine.TryParse(new string[0], out command, out watcher));
        Assert.True(command.ActivateOnly);
        Assert.Equal("", command.ProcessName);
        // The watcher switch alone sets watcher and yields no command.
        Assert.True(StartupCommandLine.TryParse(new[] { "-runlaunchwatcher" }, out command, out watcher));
        Assert.True(watcher);
        Assert.Null(command);

        // Options accept dashed and run-together spellings in any case. Values are trimmed (" Game
        // " becomes "Game"), and booleans accept 1, 0, true and false in any case.
        Assert.True(StartupCommandLine.TryParse(new[] { "--auto-game", " Game ", "-automonitor", "1", "--start-minimized", "TRUE",
            "-mutegameonlaunch", "false", "-autogamepid", "12", "-autogamestartutcticks", "5", "-autogamepath", "/g/Game" },
            out command, out watcher));
        Assert.False(watcher);
        Assert.Equal("Game", command.ProcessName);
        Assert.True(command.AutoMonitor && command.StartMinimized && !command.MuteGameOnLaunch && !command.ActivateOnly);
        Assert.Equal(12, command.ProcessId);
        Assert.Equal(5L, command.StartUtcTicks);
        Assert.Equal("/g/Game", command.ExecutablePath);

        Assert.True(StartupCommandLine.TryParse(new[] { "-AutoGame", "x.exe", "--auto-monitor", "0", "-startminimized", "1",
            "--mute-game-on-launch", "true" }, out command, out watcher));
        Assert.Equal("x.exe", command.ProcessName);
        Assert.True(!command.AutoMonitor && command.StartMinimized && command.MuteGameOnLaunch);
        // Without pid, start ticks and path, ProcessId stays 0 and ExecutablePath null.
        Assert.Equal(0, command.ProcessId);
        Assert.Null(command.ExecutablePath);
        // A game named like an option passes only with the managed trio.
        Assert.True(Parses("--auto-game", "-automonitor", "-autogamepid", "1", "-autogamestartutcticks", "1", "-autogamepath", "/g"));
    }

    [Fact]
    public void StartupCommandLineRefusesMalformedInput()
    {
        string[] many = Enumerable.Repeat("x", 65).ToArray();
        string[] bulky = Enumerable.Repeat(new string('x', 2000), 9).ToArray();
        // Too many arguments, too much total text, one 2049-character argument, a line break or a
        // null value are each refused.
        Assert.False(Parses(many));
        Assert.False(Parses(bulky));
        Assert.False(Parses("--auto-game", new string('x', 2049)));
        Assert.False(Parses("--auto-game", "a\nb"));
        Assert.False(Parses("--auto-game", null));
        // Refused: an unknown option, the watcher switch mixed with others, the same option under
        // two spellings, an option with no value, and -automonitor without a game.
        Assert.False(Parses("--bogus", "x"));
        Assert.False(Parses("-RunLaunchWatcher", "--auto-game", "x"));
        Assert.False(Parses("-autogame", "x", "--auto-game", "y"));
        Assert.False(Parses("--auto-game"));
        Assert.False(Parses("-automonitor", "1"));
        // A blank or 261-character game name and a boolean spelled "yes" are refused.
        Assert.False(Parses("--auto-game", "  "));
        Assert.False(Parses("--auto-game", new string('x', 261)));
        Assert.False(Parses("--auto-game", "x", "-automonitor", "yes"));
        // An option-looking value is refused as a game name unless pid, start ticks and path
        // follow.
        Assert.False(Parses("--auto-game", "-automonitor"));
        // A pid alone is not enough; pid, start ticks and path must come together.
        Assert.False(Parses("--auto-game", "x", "-autogamepid", "12"));
        // The pid must be plain positive digits, the ticks positive and no larger than
        // DateTime.MaxValue.Ticks, and the path must not look like an option.
        Assert.False(Parses(Managed("+12", "5", "/g")));
        Assert.False(Parses(Managed("0", "5", "/g")));
        Assert.False(Parses(Managed("12", "0", "/g")));
        Assert.False(Parses(Managed("12", (DateTime.MaxValue.Ticks + 1).ToString(), "/g")));
        Assert.False(Parses(Managed("12", "5", "-autogamepid")));
        Assert.True(Parses(Managed("12", "5", "/g")));
    }

    private static string[] Managed(string pid, string ticks, string path)
    {
        return new[] { "--auto-game", "x", "-autogamepid", pid, "-autogamestartutcticks", ticks, "-autogamepath", path };
    }

    /// <summary>
    /// StartUtcTicks 3000000000 exceeds int.MaxValue, and the path holds backslashes and angle
    /// brackets. Round trips therefore cover 64-bit numbers and escaping.
    /// </summary>
    private static LocalCommandEnvelope Envelope(string id, string name, bool activateOnly)
    {
        return new LocalCommandEnvelope
        {
            RequestId = id,
            Command = new GameLaunchCommand { ProcessName = name, ProcessId = 7, StartUtcTicks = 3000000000L,
                ExecutablePath = "C:\\Games\\<x>.exe", AutoMonitor = true, MuteGameOnLaunch = true, ActivateOnly = activateOnly }
        };
    }

    [Fact]
    public void EnvelopeRoundTripsAndOnlyItsOwnFormDecodes()
    {
        string text = LocalCommandChannel.Encode(Envelope("r1", "Game", false));
        LocalCommandEnvelope decoded;
        Assert.True(LocalCommandChannel.TryDecode(text, out decoded));
        // Re-encoding the decoded envelope reproduces the text exactly.
        Assert.Equal(text, LocalCommandChannel.Encode(decoded));
        Assert.Equal("r1", decoded.RequestId);
        Assert.Equal("C:\\Games\\<x>.exe", decoded.Command.ExecutablePath);
        Assert.Equal(3000000000L, decoded.Command.StartUtcTicks);
        // StartMinimized, never set in Envelope, decodes as false.
        Assert.True(decoded.Command.AutoMonitor && decoded.Command.MuteGameOnLaunch && !decoded.Command.StartMinimized);

        // An 8200-character path makes the encoded envelope too large.
        LocalCommandEnvelope huge = Envelope("r1", "Game", false);
        huge.Command.ExecutablePath = new string('p', 8200);
        // Only the exact encoded form decodes. An altered number, a request id that has a space or
        // is empty, a missing or extra field, or a quoted or negative pid fails. So do ticks one
        // past DateTime.MaxValue.Ticks, 1 for a boolean, a blank name, spaces after commas, or an
        // oversized frame.
        string[] refused =
        {
            null, "", "{", "[]", text.Replace(":2,", ":3,"), text.Replace("\"r1\"", "\"r 1\""), text.Replace("\"r1\"", "\"\""),
            text.Replace(",\"ActivateOnly\":false", ""), text.Replace("}}", ",\"Extra\":1}}"), text.Replace("\"ProcessId\":7", "\"ProcessId\":\"7\""),
            text.Replace("\"ProcessId\":7", "\"ProcessId\":-7"), text.Replace("3000000000", "3155378976000000000"),
            text.Replace("\"AutoMonitor\":true", "\"AutoMonitor\":1"), text.Replace("\"Game\"", "\" \""), text.Replace(",", ", "),
            LocalCommandChannel.Encode(huge)
        };
        foreach (string frame in refused)
        {
            // On refusal decoded is null; the frame text serves as the failure message.
            Assert.False(LocalCommandChannel.TryDecode(frame, out decoded), frame);
            Assert.Null(decoded);
        }
        // An activate-only command needs no game name.
        Assert.True(LocalCommandChannel.TryDecode(LocalCommandChannel.Encode(Envelope("r2", "", true)), out decoded));
    }

    [Fact]
    public void InboxAnswersRetriesOnceAndRefusesConflicts()
    {
        LocalCommandInbox inbox = new LocalCommandInbox();
        Assert.True(inbox.TryEnqueue(Envelope("r1", "Game", false), LocalCommandPeerKind.Application));
        // A retry with the same id, content and peer kind is accepted without adding a second
        // entry.
        Assert.True(inbox.TryEnqueue(Envelope("r1", "Game", false), LocalCommandPeerKind.Application));
        Assert.Equal(1, inbox.PendingCount);
        // Refused: an id reused with other content or another peer kind, any Untrusted peer, an
        // activate-only command from Helper, and an id with a space.
        Assert.False(inbox.TryEnqueue(Envelope("r1", "Other", false), LocalCommandPeerKind.Application));
        Assert.False(inbox.TryEnqueue(Envelope("r1", "Game", false), LocalCommandPeerKind.Helper));
        Assert.False(inbox.TryEnqueue(Envelope("r2", "Game", false), LocalCommandPeerKind.Untrusted));
        Assert.False(inbox.TryEnqueue(Envelope("r3", "", true), LocalCommandPeerKind.Helper));
        Assert.False(inbox.TryEnqueue(Envelope("bad id", "Game", false), LocalCommandPeerKind.Application));
        // r2 to r16 bring the inbox to 16 pending and r17 is refused. The retry of r1 still
        // succeeds because it adds nothing.
        for (int i = 2; i <= 16; i++) Assert.True(inbox.TryEnqueue(Envelope("r" + i, "Game", false), LocalCommandPeerKind.Helper));
        Assert.False(inbox.TryEnqueue(Envelope("r17", "Game", false), LocalCommandPeerKind.Helper));
        Assert.True(inbox.TryEnqueue(Envelope("r1", "Game", false), LocalCommandPeerKind.Application));

        LocalCommandEnvelope taken;
        LocalCommandPeerKind kind;
        // The first entry taken is r1, together with its peer kind.
        Assert.True(inbox.TryTake(out taken, out kind));
        Assert.Equal("r1", taken.RequestId);
        Assert.Equal(LocalCommandPeerKind.Application, kind);
        // After Close nothing more is taken or accepted.
        inbox.Close();
        Assert.False(inbox.TryTake(out taken, out kind));
        Assert.False(inbox.TryEnqueue(Envelope("r18", "Game", false), LocalCommandPeerKind.Application));
    }

    /// <summary>
    /// The probe takes the lease, prints IsOwner, then holds the lease until a line arrives on
    /// standard input.
    /// </summary>
    private const string ProbeSource = @"
public static class LocalCommandProbe
{
    public static void Main()
    {
        using (MainInstanceLease lease = new MainInstanceLease())
        {
            System.Console.WriteLine(lease.IsOwner);
            System.Console.In.ReadLine();
        }
    }
}";

    /// <summary>
    /// Compiled at most once, beside the test assembly, against the application assembly that holds
    /// MainInstanceLease. Compiler output becomes the failure message.
    /// </summary>
    private static readonly Lazy<string> probe = new Lazy<string>(delegate
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalCommandProbe.exe");
        CompilerParameters options = new CompilerParameters(new[] { "System.dll", typeof(MainInstanceLease).Assembly.Location }, exe);
        options.GenerateExecutable = true;
        CompilerResults result = new CSharpCodeProvider().CompileAssemblyFromSource(options, ProbeSource);
        Assert.False(result.Errors.HasErrors, string.Join("\n", result.Output.Cast<string>()));
        return exe;
    });

    private static string ReadLine(Process process)
    {
        // Reading asynchronously lets a silent probe fail the test after 30 s instead of blocking
        // it.
        Task<string> line = process.StandardOutput.ReadLineAsync();
        Assert.True(line.Wait(30000), "the probe did not answer");
        return line.Result;
    }

    [Fact]
    public void ServerRefusesUntrustedPeersAndASenderGivesUpOnASilentServer()
    {
        string serverExe = typeof(LocalCommandServer).Assembly.Location;
        string probeExe = probe.Value;
        int seenPid = 0;
        bool hang = false;
        LocalCommandEnvelope received = null;
        ManualResetEvent release = new ManualResetEvent(false);
        // The first delegate classifies a connecting peer by pid: only a process running the probe
        // executable counts as Application. The second receives accepted envelopes.
        using (LocalCommandServer server = new LocalCommandServer(
            delegate(int pid)
            {
                seenPid = pid;
                if (hang) release.WaitOne(10000);
                return LocalCommandChannel.IsApplicationProcess(pid, probeExe) ? LocalCommandPeerKind.Application : LocalCommandPeerKind.Untrusted;
            },
            delegate(LocalCommandEnvelope envelope, LocalCommandPeerKind kind) { received = envelope; return true; }))
        {
            server.Start();
            // This test process does not run the probe, so it is classed Untrusted. The command is
            // refused and an error recorded; seenPid shows the classifier got this process's pid.
            Assert.False(LocalCommandChannel.TrySend(new GameLaunchCommand { ProcessName = "Self" }, serverExe, 1000));
            Assert.Equal(Process.GetCurrentProcess().Id, seenPid);
            Assert.Null(received);
            Assert.NotEqual("", server.LastError);

            // A frozen copy accepts the connection but never answers: the sender gives up within its wait.
            hang = true;
            // While hang is set the classifier blocks for up to 10 s, yet TrySend must return
            // false within 3 s.
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                Assert.False(LocalCommandChannel.TrySend(new GameLaunchCommand { ProcessName = "Self" }, serverExe, 1000));
                Assert.InRange(clock.ElapsedMilliseconds, 0, 3000);
            }
            finally
            {
                // Releasing the classifier lets the server be disposed without waiting out the 10
                // s.
                release.Set();
            }
        }
    }

    [Fact]
    public void LeaseOfOneProcessRefusesAnotherUntilItEnds()
    {
        // The probe runs as a separate process that holds the lease.
        using (Process holder = MainFormHarness.StartProgram(probe.Value, ""))
        {
            try
            {
                Assert.Equal("True", ReadLine(holder));
                // A lease taken in this process is not the owner while the probe holds it.
                using (MainInstanceLease second = new MainInstanceLease()) Assert.False(second.IsOwner);

                // While it runs, the holder's pid, start time, name and image bind it.
                GameLaunchCommand launch = new GameLaunchCommand { ProcessName = holder.ProcessName, ProcessId = holder.Id,
                    StartUtcTicks = holder.StartTime.ToUniversalTime().Ticks, ExecutablePath = probe.Value };
                GameLaunchCommand bound;
                Assert.True(AutomaticLaunchIdentity.TryBind(launch, out bound));
                Assert.True(AutomaticLaunchIdentity.IsComplete(bound));
                // A start time one tick off fails binding; the value is then put back.
                launch.StartUtcTicks++;
                Assert.False(AutomaticLaunchIdentity.TryBind(launch, out bound));
                launch.StartUtcTicks--;

                // A blank line ends the probe. Once it exits, binding fails and a new lease
                // becomes the owner.
                holder.StandardInput.WriteLine();
                Assert.True(holder.WaitForExit(10000));
                Assert.False(AutomaticLaunchIdentity.TryBind(launch, out bound));
                using (MainInstanceLease after = new MainInstanceLease()) Assert.True(after.IsOwner);
            }
            finally
            {
                // Kills the probe if an assertion failed before it could exit.
                if (!holder.HasExited) holder.Kill();
            }
        }
    }
}
