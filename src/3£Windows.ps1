# Setup script of 3£ for Windows. The installer carries it gzip-compressed, stages it in a fresh
# folder under Program Files and runs it elevated with Windows PowerShell.
$ErrorActionPreference = 'Stop'

$target = Join-Path (Split-Path -Parent $PSScriptRoot) '3£'
New-Item -ItemType Directory -Path $target -Force | Out-Null
Write-Host "3£ for Windows is installed in $target."
