/*
 * Reports, once per form, which configuration files were loaded from backup copies. It checks four
 * stores, logs the restored file names and shows an information dialog unless a storage warning
 * was already shown.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Management;
using System.Media;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;

public partial class MainForm : Form {
    private void ShowStorageRecoveryNoticeIfNeeded() {
        // Returns early if the notice was already given or the form is disposed.
        if (storageRecoveryNoticeShown || this.IsDisposed) {
            return;
        }

        List<string> recoveredFiles = new List<string>();
        // Each store may be null, so it is checked before its flag is read; this order sets the
        // order of names in the message.
        if (appearanceStore != null && appearanceStore.RecoveredFromBackup) {
            recoveredFiles.Add("settings.json");
        }
        if (profileStore != null && profileStore.RecoveredFromBackup) {
            recoveredFiles.Add("profiles.json");
        }
        if (automationProfileStore != null && automationProfileStore.RecoveredFromBackup) {
            recoveredFiles.Add("automation-profiles.json");
        }
        if (manualPresetStore != null && manualPresetStore.RecoveredFromBackup) {
            recoveredFiles.Add("manual-presets.json");
        }

        // With nothing recovered, the flag stays unset, so a later call can still report.
        if (recoveredFiles.Count == 0) {
            return;
        }

        // Set before the dialog so the notice is given at most once.
        storageRecoveryNoticeShown = true;
        // With settings and profiles recovered, this gives "settings.json, profiles.json".
        string joinedFiles = string.Join(", ", recoveredFiles.ToArray());
        Log("Recovered configuration from backup: " + joinedFiles + ". Please review your settings.");
        // The log entry is always written, but the dialog is skipped if a storage warning was
        // already shown.
        if (!storageWarningShown) {
            ShowAppDialog(
                LogFormat("Recovered configuration from backup: {0}. Please review your settings.", new object[] { joinedFiles }),
                T("Configuration restored from backup"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
}
