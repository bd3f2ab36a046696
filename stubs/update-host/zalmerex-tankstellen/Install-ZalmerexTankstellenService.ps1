# Stand-in file of the update-host stand-in (stubs/UpdateHost.cs): installer of the ZalmerexTankstellenService.
# The TA install downloads app.py, tank-actions.ps1 and this script and runs it with -InstallRoot (Windows-only:
# PowerShell, elevated). It copies the two files into the install folder.
param([Parameter(Mandatory = $true)][string]$InstallRoot)
$ErrorActionPreference = "Stop"
New-Item -ItemType Directory -Force -Path $InstallRoot | Out-Null
Copy-Item -Force -Path (Join-Path $PSScriptRoot "app.py"), (Join-Path $PSScriptRoot "tank-actions.ps1") -Destination $InstallRoot
