# Deletes files and directories (with their contents); missing paths are skipped.
param([string[]]$paths)
foreach ($path in $paths) {
    if (Test-Path -LiteralPath $path) {
        Remove-Item -LiteralPath $path -Recurse -Force
    }
}
