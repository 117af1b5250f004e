#!/usr/bin/env bash
# Starts the Outlook stand-in (stubs/Outlook) with the add-in: bash outlook.sh <folder of .eml files> [address]
# HOME is the project's own .home folder, so the trial, licence and ribbon settings stay between starts.
set -e
root=$(cd "$(dirname "$0")" && pwd)
export HOME="${OUTLOOK_HOME:-$root/.home}"
. "$root/stubs/Outlook/chromium-wrapper.sh"
exec mono "$root/stubs/Outlook/bin/Debug/net48/Outlook.exe" "$@"
