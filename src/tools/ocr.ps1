# Renremex OCR helper for Windows PowerShell 5.1 on Windows 10/11.
# Reads the text in the picture at -ImagePath with Windows OCR and prints one JSON object to
# stdout, UTF-8 without BOM:
#   {"Text":"<lines joined by CRLF>","Words":[{"Text":"...","X":0,"Y":0,"Width":0,"Height":0}, ...]}
# Word boxes are in the pixels of the given image. Exit codes: 0 success, 1 error, 2 no OCR
# language installed. Errors are written to stderr. This file is kept ASCII-only, because
# Windows PowerShell 5.1 reads a script without BOM in the ANSI code page.
param([Parameter(Mandatory = $true)][string]$ImagePath)

$ErrorActionPreference = 'Stop'
$utf8 = New-Object System.Text.UTF8Encoding $false

function Write-Utf8([System.IO.Stream]$Stream, [string]$Text) {
    $bytes = $utf8.GetBytes($Text)
    $Stream.Write($bytes, 0, $bytes.Length)
    $Stream.Flush()
}

function Write-ErrorText([string]$Text) {
    Write-Utf8 ([Console]::OpenStandardError()) ($Text + "`r`n")
}

try {
    Add-Type -AssemblyName System.Runtime.WindowsRuntime
    $null = [Windows.Foundation.IAsyncOperation`1, Windows.Foundation, ContentType = WindowsRuntime]
    $null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
    $null = [Windows.Storage.FileAccessMode, Windows.Storage, ContentType = WindowsRuntime]
    $null = [Windows.Storage.Streams.IRandomAccessStream, Windows.Storage.Streams, ContentType = WindowsRuntime]
    $null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics, ContentType = WindowsRuntime]
    $null = [Windows.Graphics.Imaging.SoftwareBitmap, Windows.Graphics, ContentType = WindowsRuntime]
    $null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
    $null = [Windows.Media.Ocr.OcrResult, Windows.Foundation, ContentType = WindowsRuntime]

    # WindowsRuntimeSystemExtensions.AsTask<TResult>(IAsyncOperation<TResult>) turns a WinRT
    # operation into a Task that can be waited for.
    $asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object {
        $_.Name -eq 'AsTask' -and $_.IsGenericMethodDefinition -and
        $_.GetParameters().Count -eq 1 -and
        $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1'
    } | Select-Object -First 1

    function Wait-Operation($Operation, [Type]$ResultType) {
        $task = $asTask.MakeGenericMethod($ResultType).Invoke($null, @($Operation))
        $null = $task.Wait(-1)
        return $task.Result
    }

    $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages()
    if ($null -eq $engine) {
        $aa = [char]0x00E5
        Write-ErrorText ("Ingen av spr${aa}kene i Windows-profilen har tekstgjenkjenning (OCR) installert. " +
            "Legg til en spr${aa}kpakke med tekstgjenkjenning under Innstillinger > Tid og spr${aa}k > Spr${aa}k.")
        exit 2
    }

    $path = (Resolve-Path -LiteralPath $ImagePath).ProviderPath
    $file = Wait-Operation ([Windows.Storage.StorageFile]::GetFileFromPathAsync($path)) ([Windows.Storage.StorageFile])
    $stream = Wait-Operation ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
    try {
        $decoder = Wait-Operation ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
        $bitmap = Wait-Operation ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
        $result = Wait-Operation ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
    }
    finally {
        if ($stream -is [System.IDisposable]) { $stream.Dispose() }
    }

    $lines = New-Object System.Collections.Generic.List[string]
    $words = New-Object System.Collections.Generic.List[object]
    foreach ($line in $result.Lines) {
        $lines.Add($line.Text)
        foreach ($word in $line.Words) {
            $box = $word.BoundingRect
            $left = [int][Math]::Floor($box.X)
            $top = [int][Math]::Floor($box.Y)
            $words.Add([ordered]@{
                Text   = $word.Text
                X      = $left
                Y      = $top
                Width  = [int][Math]::Ceiling($box.X + $box.Width) - $left
                Height = [int][Math]::Ceiling($box.Y + $box.Height) - $top
            })
        }
    }

    # A plain object[] as a property value stays a JSON array, also when it holds zero or one
    # word.
    $output = [ordered]@{
        Text  = [string]::Join("`r`n", $lines.ToArray())
        Words = [object[]]$words.ToArray()
    }
    Write-Utf8 ([Console]::OpenStandardOutput()) (ConvertTo-Json -InputObject $output -Depth 5 -Compress)
    exit 0
}
catch {
    $exception = $_.Exception
    while ($null -ne $exception.InnerException) { $exception = $exception.InnerException }
    Write-ErrorText $exception.Message
    exit 1
}
