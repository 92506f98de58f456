# Copies sourceDirName\sourceFileNames[i] to destDirName\destFileNames[i].
param([string]$sourceDirName, [string[]]$sourceFileNames, [string]$destDirName, [string[]]$destFileNames, [bool]$overwrite, [bool]$createDirectory)
if ($createDirectory) { [void][System.IO.Directory]::CreateDirectory($destDirName) }
for ($i = 0; $i -lt $sourceFileNames.Length; $i++) {
    $src = [System.IO.Path]::Combine($sourceDirName, $sourceFileNames[$i])
    $dest = [System.IO.Path]::Combine($destDirName, $destFileNames[$i])
    if ($createDirectory) { [void][System.IO.Directory]::CreateDirectory([System.IO.Path]::GetDirectoryName($dest)) }
    if ($overwrite -and [System.IO.File]::Exists($dest)) {
        $item = Get-Item -LiteralPath $dest -Force
        $item.Attributes = $item.Attributes -band (-bnot [System.IO.FileAttributes]::ReadOnly)
    }
    [System.IO.File]::Copy($src, $dest, $overwrite)
}
