/*
 * Binds an automatic launch request to the live game process it names. A request that carries a
 * process id, start time and executable path binds only while that process is still running
 * under that name, started at that time, from that executable; a request with none of the three
 * names the game alone and binds as it is. IsComplete tells whether a request carries all three.
 */
using System;
using System.Diagnostics;

public static class AutomaticLaunchIdentity
{
    public static bool IsComplete(GameLaunchCommand command)
    {
        return command != null
            && command.ProcessId > 0
            && command.StartUtcTicks > 0
            && ProgramIdentity.NormalizePath(command.ExecutablePath).Length > 0;
    }

    public static bool TryBind(GameLaunchCommand command, out GameLaunchCommand bound)
    {
        bound = null;
        if (command == null || string.IsNullOrWhiteSpace(command.ProcessName)) return false;
        GameLaunchCommand copy = new GameLaunchCommand
        {
            ProcessName = command.ProcessName.Trim(),
            ProcessId = command.ProcessId,
            StartUtcTicks = command.StartUtcTicks,
            ExecutablePath = command.ExecutablePath,
            AutoMonitor = command.AutoMonitor,
            StartMinimized = command.StartMinimized,
            MuteGameOnLaunch = command.MuteGameOnLaunch,
            ActivateOnly = command.ActivateOnly
        };
        if (command.ProcessId == 0 && command.StartUtcTicks == 0 && string.IsNullOrWhiteSpace(command.ExecutablePath))
        {
            bound = copy;
            return true;
        }
        if (!IsComplete(command)) return false;
        try
        {
            using (Process process = Process.GetProcessById(command.ProcessId))
            {
                if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != command.StartUtcTicks) return false;
                string path = ProgramIdentity.FromProcess(process);
                if (!ProgramIdentity.Same(copy.ProcessName, command.ExecutablePath, process.ProcessName, path)) return false;
                copy.ExecutablePath = path;
            }
        }
        catch
        {
            return false;
        }
        bound = copy;
        return true;
    }
}
