#!/usr/bin/env bash
# Stand-in for the shop's printer: a CUPS queue "PDF" (cups-pdf writes each job to ~/PDF).
# Installs CUPS if missing, starts cupsd and adds the queue once; cups-pdf names its files by the job's title.
set -eu
if ! command -v lpadmin >/dev/null || [ ! -e /usr/lib/cups/backend/cups-pdf ]; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y cups cups-client printer-driver-cups-pdf
fi
pgrep -x cupsd >/dev/null || service cups start
for i in $(seq 20); do lpstat -r >/dev/null 2>&1 && break; sleep 0.5; done
lpstat -e | grep -qx PDF || lpadmin -p PDF -v cups-pdf:/ -E -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd -o TitlePref=1
