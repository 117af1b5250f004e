#!/usr/bin/env bash
# Runs the tests under Xvfb with a HOME of their own, so trial, licence and settings state starts clean.
set -e
root=$(cd "$(dirname "$0")" && pwd)
export NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" HOME=$(mktemp -d)
. "$root/stubs/Outlook/chromium-wrapper.sh"
xvfb-run -a dotnet test "$root/OutlookProtection.sln" "$@"
