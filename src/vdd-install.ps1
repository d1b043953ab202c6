# Installs the free, MIT-licensed Virtual Display Driver, so a computer without a monitor still has a
# screen to share. ZalnoNo's setup checklist runs this elevated (SetupChecklist.InstallVirtualDisplay).
$ErrorActionPreference = 'Stop'
winget install --id VirtualDrivers.Virtual-Display-Driver --exact --silent --accept-package-agreements --accept-source-agreements
exit $LASTEXITCODE
