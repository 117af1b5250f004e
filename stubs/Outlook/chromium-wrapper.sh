# Sourced by outlook.sh and test.sh: Preview looks for its browser at this path under HOME; the wrapper there
# runs the machine's Chromium (as root it needs --no-sandbox).
chrome="$HOME/.local/share/OutlookProtection/chromium/chrome-win64/chrome.exe"
mkdir -p "$(dirname "$chrome")"
printf '#!/bin/sh\nexec /usr/bin/chromium --no-sandbox "$@"\n' > "$chrome"
chmod +x "$chrome"
