/*
 * A program's identity is its process name plus its executable path. NormalizePath accepts only
 * fully qualified paths and keeps their case; Same and MatchesStored compare names and paths
 * ignoring case, where two blank paths are equal and a blank path never equals a real one.
 * SettingsKey is the persisted key of an identity, and FromProcess reads a running process's
 * executable path from Windows (QueryFullProcessImageNameW), or "" when it cannot.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public static class ProgramIdentity
{
    private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(int desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    public static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        string trimmed = path.Trim().Trim('"');
        if (!IsFullyQualified(trimmed)) return "";
        try { return Path.GetFullPath(trimmed); }
        catch { return ""; }
    }

    private static bool IsFullyQualified(string path)
    {
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/')) return true;
        // Where the system's paths start at "/" (Mono on Linux), a rooted path is fully qualified.
        return Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
    }

    public static bool Same(string name1, string path1, string name2, string path2)
    {
        if (!string.Equals((name1 ?? "").Trim(), (name2 ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        return string.Equals(NormalizePath(path1), NormalizePath(path2), StringComparison.OrdinalIgnoreCase);
    }

    public static bool MatchesStored(string storedName, string storedPath, string name, string path)
    {
        if (string.IsNullOrWhiteSpace(storedName)) return false;
        return Same(storedName, storedPath, name, path);
    }

    public static string SettingsKey(string name, string path)
    {
        string normalized = NormalizePath(path);
        string bareName = (name ?? "").Trim();
        if (normalized.Length == 0) return bareName;
        return bareName + "|" + normalized.ToUpperInvariant();
    }

    public static string FromProcess(Process process)
    {
        if (process == null) return "";
        IntPtr handle = IntPtr.Zero;
        try
        {
            handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, process.Id);
            if (handle == IntPtr.Zero) return "";
            StringBuilder buffer = new StringBuilder(1024);
            int size = buffer.Capacity;
            if (!QueryFullProcessImageNameW(handle, 0, buffer, ref size)) return "";
            return NormalizePath(buffer.ToString(0, size));
        }
        catch
        {
            return "";
        }
        finally
        {
            if (handle != IntPtr.Zero)
            {
                try { CloseHandle(handle); }
                catch { }
            }
        }
    }
}
