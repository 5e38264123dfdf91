# Game Queue Notifier background helper for game-start automations (Windows PowerShell 5.1).
# WatcherManager starts it hidden from the helpers folder beside GameQueueNotifier.exe. It runs while
# watcher.enabled exists there: it records its process id and start time in watcher.pid (that makes
# it a trusted command peer), rewrites watcher.heartbeat every second, re-reads
# automation-profiles.json (or its .bak) whenever either changes, and watches for new processes
# whose name and executable path match a saved automation. For each such launch it runs the saved
# launch script once HelperTrustPolicy.CheckCustomAction accepts it, then gets GQN to target the
# game: a command over the local channel when GQN runs, else GameQueueNotifier.exe with the startup
# options. It uses the program's own classes from GameQueueNotifier.exe and logs to watcher.log.
$ErrorActionPreference = 'Stop'
$appDir = Split-Path -Parent $PSScriptRoot
$exe = Join-Path $appDir 'GameQueueNotifier.exe'
$flagPath = Join-Path $appDir 'watcher.enabled'
$heartbeatPath = Join-Path $appDir 'watcher.heartbeat'
$pidPath = Join-Path $appDir 'watcher.pid'
$logPath = Join-Path $appDir 'watcher.log'
$profilesPath = Join-Path $appDir 'automation-profiles.json'

function Write-Log([string]$text) {
    try { [IO.File]::AppendAllText($logPath, (Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' ' + $text + "`r`n") } catch { }
}

try {
    # Loaded from its bytes, so the running helper does not lock the program file.
    $program = [Reflection.Assembly]::Load([IO.File]::ReadAllBytes($exe))
    $trustPolicy = $program.GetType('HelperTrustPolicy', $true)
    $identity = $program.GetType('ProgramIdentity', $true)
    $channel = $program.GetType('LocalCommandChannel', $true)
    $commandType = $program.GetType('GameLaunchCommand', $true)
    $self = [Diagnostics.Process]::GetCurrentProcess()
    [IO.File]::WriteAllText($pidPath, [string]$self.Id + ' ' + $self.StartTime.ToUniversalTime().Ticks)
} catch {
    Write-Log ('The helper could not start: ' + $_.Exception.Message)
    exit 1
}
Write-Log 'Helper started.'

$script:automations = @()
function Read-Automations {
    $problem = $null
    foreach ($path in @($profilesPath, ($profilesPath + '.bak'))) {
        if (-not (Test-Path -LiteralPath $path)) { continue }
        try {
            $data = [IO.File]::ReadAllText($path) | ConvertFrom-Json
            $script:automations = @($data.Profiles | Where-Object {
                $_ -and $_.ProcessName -and $_.ExecutablePath -and ($_.AutoLaunchNotifierOnGameStart -or $_.RunScriptOnGameStart) })
            Write-Log ('Automation profiles loaded: ' + $script:automations.Count + ' automation(s) from ' + (Split-Path -Leaf $path) + '.')
            return
        } catch { $problem = $_.Exception.Message }
    }
    # Unreadable saved automations start nothing until they can be read again.
    $script:automations = @()
    if ($problem) { Write-Log ('Automation profiles could not be read: ' + $problem) }
    else { Write-Log 'Automation profiles loaded: none saved.' }
}

function Get-ProfilesStamp {
    $parts = foreach ($path in @($profilesPath, ($profilesPath + '.bak'))) {
        $item = Get-Item -LiteralPath $path -ErrorAction SilentlyContinue
        if ($item) { [string]$item.LastWriteTimeUtc.Ticks + ':' + $item.Length } else { '-' }
    }
    $parts -join '|'
}

function Start-LaunchScript([string]$path) {
    $reason = ''
    if (-not $trustPolicy::CheckCustomAction($path, [ref]$reason)) {
        Write-Log ('Launch script not run: ' + $reason)
        return
    }
    $info = New-Object Diagnostics.ProcessStartInfo
    if ([IO.Path]::GetExtension($path) -eq '.ps1') {
        $info.FileName = Join-Path $PSHOME 'powershell.exe'
        $info.Arguments = '-NoProfile -ExecutionPolicy Bypass -File "' + $path + '"'
    } else {
        $info.FileName = $path
    }
    $info.WorkingDirectory = Split-Path -Parent $path
    $info.UseShellExecute = $true
    ([Diagnostics.Process]::Start($info)).Dispose()
    Write-Log ('Launch script started: ' + $path)
}

function Send-ToNotifier($process, [string]$path, [long]$ticks, $automation) {
    $command = $commandType::new()
    $command.ProcessName = $process.ProcessName
    $command.ProcessId = $process.Id
    $command.StartUtcTicks = $ticks
    $command.ExecutablePath = $path
    $command.AutoMonitor = [bool]$automation.AutoMonitorOnGameStart
    # Start minimized is on unless the automation turned it off.
    $command.StartMinimized = ($null -eq $automation.StartMinimizedOnGameStart) -or [bool]$automation.StartMinimizedOnGameStart
    $command.MuteGameOnLaunch = [bool]$automation.MuteGameOnLaunch
    $running = $false
    foreach ($gqn in [Diagnostics.Process]::GetProcessesByName('GameQueueNotifier')) {
        if ($channel::IsApplicationProcess($gqn.Id, $exe)) { $running = $true }
        $gqn.Dispose()
    }
    if ($running -and $channel::TrySend($command, $exe, 5000)) {
        Write-Log 'Sent the game to the running Game Queue Notifier.'
        return
    }
    $arguments = '-autogame "' + $command.ProcessName + '" -autogamepid ' + $command.ProcessId +
        ' -autogamestartutcticks ' + $command.StartUtcTicks + ' -autogamepath "' + $path + '"' +
        ' -automonitor ' + [int]$command.AutoMonitor + ' -startminimized ' + [int]$command.StartMinimized +
        ' -mutegameonlaunch ' + [int]$command.MuteGameOnLaunch
    $info = New-Object Diagnostics.ProcessStartInfo($exe, $arguments)
    $info.WorkingDirectory = $appDir
    $info.UseShellExecute = $false
    ([Diagnostics.Process]::Start($info)).Dispose()
    Write-Log 'Started Game Queue Notifier for the game.'
}

function Invoke-Launch($process) {
    $candidates = @($script:automations | Where-Object { ([string]$_.ProcessName).Trim() -eq $process.ProcessName })
    if ($candidates.Count -eq 0) { return }
    $path = $identity::FromProcess($process)
    $automation = $candidates | Where-Object {
        $identity::MatchesStored($_.ProcessName, $_.ExecutablePath, $process.ProcessName, $path) } | Select-Object -First 1
    if (-not $automation) { return }
    $ticks = $process.StartTime.ToUniversalTime().Ticks
    Write-Log ('Game started: ' + $process.ProcessName + ' (PID ' + $process.Id + ').')
    if ($automation.RunScriptOnGameStart) { Start-LaunchScript ([string]$automation.GameLaunchScriptPath) }
    if ($automation.AutoLaunchNotifierOnGameStart) { Send-ToNotifier $process $path $ticks $automation }
}

# Processes already running when the helper starts are not new launches.
$known = @{}
foreach ($p in [Diagnostics.Process]::GetProcesses()) { $known[$p.Id] = $true; $p.Dispose() }
$profilesStamp = $null
while (Test-Path -LiteralPath $flagPath) {
    try {
        [IO.File]::WriteAllText($heartbeatPath, [string][DateTime]::UtcNow.Ticks)
        $stamp = Get-ProfilesStamp
        if ($stamp -ne $profilesStamp) { $profilesStamp = $stamp; Read-Automations }
        $seen = @{}
        foreach ($p in [Diagnostics.Process]::GetProcesses()) {
            $seen[$p.Id] = $true
            if (-not $known.ContainsKey($p.Id)) {
                try { Invoke-Launch $p } catch { Write-Log ('Game-start automation failed for ' + $p.ProcessName + ': ' + $_.Exception.Message) }
            }
            $p.Dispose()
        }
        $known = $seen
    } catch {
        Write-Log ('Helper error: ' + $_.Exception.Message)
    }
    Start-Sleep -Seconds 1
}
Write-Log 'Helper stopped.'
