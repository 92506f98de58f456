# Deletes everything inside a directory and keeps the directory.
param([string]$fullPath)
if (Test-Path -LiteralPath $fullPath -PathType Container) {
    Get-ChildItem -LiteralPath $fullPath -Force | Remove-Item -Recurse -Force
}
