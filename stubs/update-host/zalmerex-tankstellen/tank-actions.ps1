# Stand-in file of the update-host stand-in (stubs/UpdateHost.cs): tank-actions.ps1 of the ZalmerexTankstellenService.
# The real script carries the Windows actions the service runs for JALDELIA (restart a Windows service, restart a
# scheduled task, restart the tank system). This file is what the TA install copies into the install folder and what
# the support manifest offers as tankServiceActionsUrl; the update job downloads it and checks its SHA-256 against
# the manifest (tankServiceActionsSha256), computed by the stand-in from this very file. It is at least 1024 bytes
# long because DownloadVerifiedFile refuses shorter downloads as incomplete. Windows-only: PowerShell.
param(
    [Parameter(Mandatory = $true)][ValidateSet("restart-service", "restart-scheduled-task")][string]$Action,
    [Parameter(Mandatory = $true)][string]$Name
)
$ErrorActionPreference = "Stop"
switch ($Action) {
    "restart-service" { Restart-Service -Name $Name -Force }
    "restart-scheduled-task" { Stop-ScheduledTask -TaskName $Name; Start-ScheduledTask -TaskName $Name }
}
Write-Output (@{ status = "ok"; action = $Action; name = $Name } | ConvertTo-Json -Compress)
