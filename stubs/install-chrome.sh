#!/usr/bin/env bash
# Stand-in for Google Chrome: Playwright's channel "chrome" launches /opt/google/chrome/chrome,
# and Chrome's own download cannot be reached here, so Debian's chromium is installed and linked there.
set -euo pipefail
if ! command -v chromium >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq chromium >/dev/null
fi
mkdir -p /opt/google/chrome
ln -sf "$(command -v chromium)" /opt/google/chrome/chrome
