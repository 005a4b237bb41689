#!/usr/bin/env bash
# Starts EvraTo!AtomStore: the stand-in database, a build (service + import worker stand-in side by side),
# the data folders named in src/App.config, then the service under Mono. Arguments go to the service
# (e.g. `config <file>`). Enter stops it.
set -eu
cd "$(dirname "$0")"
command -v mono >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete; }
bash stubs/db.sh
bash stubs/printer.sh
dotnet build stubs/XmlLoader/XmlLoader.csproj -o out -v quiet -nologo
for name in RecivedFolder RecivedBadFolder RecivedLoadedFolder ArticlePackageTempFolder CustomerPackageTempFolder photoFilePath invoiceXmlPath; do
  mkdir -p "$(grep -A1 "name=\"$name\"" src/App.config | sed -n 's:.*<value>\(.*\)</value>.*:\1:p')"
done
mkdir -p "$(sed -n 's:.*"PrintPDFTempFolder"\: "\(.*\)".*:\1:p' out/AtomStoreSettings.json)"
export MONO_IOMAP=all PATH="$PWD/stubs:$PATH"
exec mono out/AtomStore.exe "$@"
