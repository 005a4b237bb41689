#!/bin/sh
# Stand-in for Adobe Reader's print command (SettingsPrinter.AcroRd32FilePath): prints the PDF
# given as $1 (a Windows path, backslashes allowed) on the CUPS printer named $2.
exec lp -d "$2" "$(printf '%s' "$1" | tr '\\' /)"
