/*
 * Reading and writing the JSON configuration files. Every write goes to a temporary file in the
 * same folder that then replaces the target, so a file holds the whole old or the whole new text,
 * and the same text is written to "<file>.bak". TryLoad falls back to that backup when the main
 * file is missing or damaged and fails when neither can be read; a file that was never written
 * loads as success with no data. FileSnapshot keeps a file's exact bytes (or its absence) together
 * with its backup's, so a failed multi-file save can be rolled back.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

public static class JsonFileStorage
{
    public static bool TryLoad<T>(string path, JavaScriptSerializer serializer, out T data, out string rawJson, out bool recoveredFromBackup, out string error) where T : class
    {
        data = null;
        rawJson = null;
        recoveredFromBackup = false;
        error = "";
        string backupPath = path + ".bak";
        // First run: nothing has been saved yet, so there is nothing to protect.
        if (!File.Exists(path) && !File.Exists(backupPath)) return true;
        string mainError, backupError;
        if (TryRead(path, serializer, out data, out rawJson, out mainError)) return true;
        if (TryRead(backupPath, serializer, out data, out rawJson, out backupError))
        {
            recoveredFromBackup = true;
            return true;
        }
        error = Path.GetFileName(path) + ": " + mainError + " " + Path.GetFileName(backupPath) + ": " + backupError;
        return false;
    }

    private static bool TryRead<T>(string path, JavaScriptSerializer serializer, out T data, out string rawJson, out string error) where T : class
    {
        data = null;
        rawJson = null;
        try
        {
            string text = File.ReadAllText(path);
            T value = serializer.Deserialize<T>(text);
            if (value == null)
            {
                error = "The file holds no settings.";
                return false;
            }
            data = value;
            rawJson = text;
            error = "";
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static bool TryAtomicWriteText(string path, string text, out string error)
    {
        try
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(text ?? "");
            // The backup is written from the new text, never copied from the main file, so a
            // damaged main file cannot replace a good backup.
            WriteAtomic(path, bytes);
            WriteAtomic(path + ".bak", bytes);
            error = "";
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static void WriteAtomic(string path, byte[] bytes)
    {
        string fullPath = Path.GetFullPath(path);
        string temporary = Path.Combine(Path.GetDirectoryName(fullPath),
            Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(fullPath)) File.Replace(temporary, fullPath, null);
            else File.Move(temporary, fullPath);
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch { }
        }
    }

    public sealed class FileSnapshot
    {
        private string path;
        private byte[] content;
        private byte[] backupContent;

        /// <summary>
        /// A null content records that the file did not exist; TryRestore then deletes it.
        /// </summary>
        public static bool TryCapture(string path, out FileSnapshot snapshot, out string error)
        {
            snapshot = null;
            try
            {
                FileSnapshot captured = new FileSnapshot();
                captured.path = path;
                captured.content = File.Exists(path) ? File.ReadAllBytes(path) : null;
                captured.backupContent = File.Exists(path + ".bak") ? File.ReadAllBytes(path + ".bak") : null;
                snapshot = captured;
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public bool TryRestore(out string error)
        {
            try
            {
                Put(path + ".bak", backupContent);
                Put(path, content);
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static void Put(string target, byte[] bytes)
        {
            if (bytes != null) WriteAtomic(target, bytes);
            else if (File.Exists(target)) File.Delete(target);
        }
    }
}
