# Provisions the portable toolchain, prepares the build from the disc and launches the game.
# TocaRecomp.exe starts it and returns its exit code.
param(
    [Parameter(Mandatory = $true)][string]$Disc,
    [Parameter(Mandatory = $true)][string]$DataDirectory,
    [Parameter(Mandatory = $true)][string]$SetupDirectory,
    [switch]$Direct,
    [switch]$SetupOnly,
    [switch]$NoSave,
    [switch]$Fullscreen,
    [uint32]$FrameLimit = 0
)
$ErrorActionPreference = 'Stop'

function Fail([string]$message) {
    [Console]::Error.WriteLine($message)
    exit 1
}

# LiteralPath throughout, since disc and folder names may hold wildcard characters.
if (-not (Test-Path -LiteralPath $Disc)) { Fail "Disc not found: $Disc" }
if (-not (Test-Path -LiteralPath $Disc -PathType Container) -and
    @('.iso', '.chd') -notcontains [IO.Path]::GetExtension($Disc).ToLowerInvariant()) {
    Fail "The disc must be an ISO, a DVD CHD or a folder of extracted disc files: $Disc"
}

$build = Join-Path $SetupDirectory 'build'
if (-not $Direct) {
    # A release ships the toolchain beside this script; each setup folder gets its own copy once.
    $toolchain = Join-Path $SetupDirectory 'toolchain'
    if (-not (Test-Path -LiteralPath $toolchain)) {
        [void][IO.Directory]::CreateDirectory($SetupDirectory)
        Copy-Item -LiteralPath (Join-Path $PSScriptRoot 'toolchain') -Destination $toolchain -Recurse
    }
    & (Join-Path $toolchain 'recompile') --disc $Disc --build-dir $build
    if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
}
if ($SetupOnly) { exit 0 }
if (-not (Test-Path -LiteralPath $build)) { Fail "No build in $build yet. Run once without --direct." }

$gameArgs = @('--disc', $Disc, '--data-dir', $DataDirectory)
if ($Fullscreen) { $gameArgs += '--fullscreen' }
if ($NoSave) { $gameArgs += '--no-save' }
# Zero means no limit, as in the launcher.
if ($FrameLimit -ne 0) { $gameArgs += '--frame-limit', $FrameLimit }
& (Join-Path $build 'game') @gameArgs
exit $LASTEXITCODE
