# Returns one base64 string of deflated records, one per item below rootPath: the full path, the
# last write time in UTC ticks, the attributes and the length (0 for a directory), ending with an
# empty path.
param([string]$rootPath, [bool]$recurse)
$buffer = New-Object System.IO.MemoryStream
$deflate = New-Object System.IO.Compression.DeflateStream($buffer, [System.IO.Compression.CompressionLevel]::Fastest, $true)
$writer = New-Object System.IO.BinaryWriter($deflate, (New-Object System.Text.UTF8Encoding($false)))
foreach ($item in Get-ChildItem -LiteralPath $rootPath -Force -Recurse:$recurse) {
    $writer.Write([string]$item.FullName)
    $writer.Write([long]$item.LastWriteTimeUtc.Ticks)
    $writer.Write([int]$item.Attributes)
    if ($item.PSIsContainer) { $writer.Write([long]0) } else { $writer.Write([long]$item.Length) }
}
$writer.Write([string]'')
$writer.Dispose()
[Convert]::ToBase64String($buffer.ToArray())
