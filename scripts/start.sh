#!/bin/bash
# Starts PelraLin in console mode on this machine: installs what is missing, starts Firebird,
# makes the sample database, points the registry at the sample Office server folder (office/,
# also the office client location that the job thread walks),
# builds and runs the service until ENTER: bash scripts/start.sh
set -e
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet build src/PelraLin.csproj -c Release -nologo -v q
csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\Software\\Renmera Office Instances\", \"OfficeServerLocation\", \"$PWD/office\"); Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\Software\\Renmera Office Instances\", \"OfficeClientLocation\", \"$PWD/office\");"
MONO_IOMAP=all exec mono src/bin/Release/PelraLin.exe --console
