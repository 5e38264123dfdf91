/*
 * The saved settings of one program (AppProfile), keyed by its process name and executable path,
 * and a screen area stored inside it (RectData). Both are written as JSON by JavaScriptSerializer.
 * AppProfile has no defaults: a field missing from the file comes back 0, false or null and the
 * callers decide what that means (the nullable flags tell "never saved" from false).
 */
using System.Drawing;

public class AppProfile
{
    public string ProcessName { get; set; }
    public string ExecutablePath { get; set; }
    public string DisplayName { get; set; }
    public string DetectionMode { get; set; }
    public bool MuteOnStart { get; set; }
    public bool Stage1PlaySound { get; set; }
    public string Stage1Sound { get; set; }
    public bool Stage1StopFlash { get; set; }
    public bool Stage1Unmute { get; set; }
    public bool Stage2Enabled { get; set; }
    public int Stage2MinSeconds { get; set; }
    public int Stage2MaxSeconds { get; set; }
    public bool Stage2PlaySound { get; set; }
    public string Stage2Sound { get; set; }
    public bool Stage2StopFlash { get; set; }
    public bool Stage2Unmute { get; set; }
    public bool Stage2DifferentApplicationEnabled { get; set; }
    public string Stage2ProcessName { get; set; }
    public string Stage2ExecutablePath { get; set; }
    public string Stage2DetectionMode { get; set; }
    public bool Stage2SeparateVisualEnabled { get; set; }
    public string Stage2VisualProcessName { get; set; }
    public string Stage2VisualExecutablePath { get; set; }
    public RectData Stage2ScreenRegion { get; set; }
    public decimal Stage2ScreenThreshold { get; set; }
    public int Stage2ScreenIntervalMs { get; set; }
    public bool ExitNotifierAfterStage2 { get; set; }
    public int PostStartCheckSeconds { get; set; }
    public RectData ScreenRegion { get; set; }
    public decimal ScreenThreshold { get; set; }
    public int ScreenIntervalMs { get; set; }
    public bool? ShowLiveDifference { get; set; }
    public bool AutoLaunchNotifierOnGameStart { get; set; }
    public bool? StartMinimizedOnGameStart { get; set; }
    public bool MuteGameOnLaunch { get; set; }
    public bool AutoMonitorOnGameStart { get; set; }
    public bool? CloseNotifierWhenGameExits { get; set; }
    public bool RunScriptOnGameStart { get; set; }
    public string GameLaunchScriptPath { get; set; }
}

public class RectData
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    public static RectData FromRectangle(Rectangle rectangle)
    {
        return new RectData { X = rectangle.X, Y = rectangle.Y, Width = rectangle.Width, Height = rectangle.Height };
    }

    public Rectangle ToRectangle()
    {
        return new Rectangle(X, Y, Width, Height);
    }
}
