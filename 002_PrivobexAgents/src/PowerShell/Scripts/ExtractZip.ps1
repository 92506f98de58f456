# Extracts a zip file; an existing file is replaced only with $overwrite, and a read-only one only
# with $overwriteReadOnly as well.
param([string]$sourceFileName, [string]$targetPath, [bool]$overwrite, [bool]$overwriteReadOnly)
Add-Type -AssemblyName System.IO.Compression.FileSystem
$zip = [System.IO.Compression.ZipFile]::OpenRead($sourceFileName)
try {
    foreach ($entry in $zip.Entries) {
        $dest = [System.IO.Path]::Combine($targetPath, $entry.FullName)
        if ($entry.FullName.EndsWith('/')) {
            [void][System.IO.Directory]::CreateDirectory($dest)
            continue
        }
        [void][System.IO.Directory]::CreateDirectory([System.IO.Path]::GetDirectoryName($dest))
        if ([System.IO.File]::Exists($dest)) {
            if (-not $overwrite) { throw "File already exists: $dest" }
            if ($overwriteReadOnly) {
                $item = Get-Item -LiteralPath $dest -Force
                $item.Attributes = $item.Attributes -band (-bnot [System.IO.FileAttributes]::ReadOnly)
            }
        }
        [System.IO.Compression.ZipFileExtensions]::ExtractToFile($entry, $dest, $true)
    }
}
finally {
    $zip.Dispose()
}
