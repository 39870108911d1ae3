#!/usr/bin/env bash
# Points Playwright at Debian's Chromium: no browser download works here, so /usr/bin/chromium is
# linked to where this project's Playwright version looks for its headless shell.
# Needs: apt-get install chromium, and a restore of src/KsefAPI.csproj (for Playwright's browsers.json).
set -euo pipefail
cd "$(dirname "$0")/.."

version=$(sed -n 's/.*Include="Microsoft.Playwright" Version="\([^"]*\)".*/\1/p' src/KsefAPI.csproj)
browsers_json="${NUGET_PACKAGES:-$HOME/.nuget/packages}/microsoft.playwright/$version/.playwright/package/browsers.json"
revision=$(python3 -c 'import json,sys; print(next(b["revision"] for b in json.load(open(sys.argv[1]))["browsers"] if b["name"] == "chromium-headless-shell"))' "$browsers_json")

case "$(uname -m)" in
  x86_64) executable="chrome-headless-shell-linux64/chrome-headless-shell" ;;
  aarch64|arm64) executable="chrome-headless-shell-linux-arm64/chrome-headless-shell" ;;
  *) echo "unsupported architecture: $(uname -m)" >&2; exit 1 ;;
esac

target="${PLAYWRIGHT_BROWSERS_PATH:-$HOME/.cache/ms-playwright}/chromium_headless_shell-$revision/$executable"
mkdir -p "$(dirname "$target")"
ln -sf /usr/bin/chromium "$target"
echo "linked $target -> /usr/bin/chromium"
