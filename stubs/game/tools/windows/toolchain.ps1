# Stand-in for the game's toolchain bootstrap (its tools/windows/toolchain.ps1), run by PowerShell.
# The real one downloads MSYS2's clang64 toolchain; this one makes its python.exe, which
# runs this machine's python3.
$ErrorActionPreference = 'Stop'
$root = Split-Path -Parent (Split-Path -Parent $PSScriptRoot)
$bin = Join-Path $root '.toolchain/msys64/clang64/bin'
$python = Join-Path $bin 'python.exe'
Write-Output '  Looking at the toolchain'
if (Test-Path $python) {
  Write-Output '  The toolchain is there already'
  exit 0
}
$python3 = (Get-Command python3 -CommandType Application -ErrorAction SilentlyContinue | Select-Object -First 1).Source
if (-not $python3) {
  Write-Output 'ERROR  python3 is not on PATH: the toolchain has no Python to use.'
  exit 1
}
Write-Output '  Making the toolchain folder'
New-Item -ItemType Directory -Force -Path $bin | Out-Null
Write-Output "  Linking Python to $python3"
Set-Content -Path $python -Value "#!/bin/sh`nexec '$python3' `"`$@`"" -NoNewline
& chmod +x $python
Write-Output 'toolchain: ready'
