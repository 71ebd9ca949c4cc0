#!/usr/bin/env bash
# Starts the Auxiliar, a Windows program, on this Linux machine under Wine and Xvfb in place of
# Windows: installs what is missing, publishes it self-contained for win-x64, maps the fonts that
# Wine lacks, puts the sample soporte.json into ProgramData\InterViewerAgente and runs Auxiliar.exe
# with the arguments given. With DISPLAY set it uses that display; without, a new Xvfb.
#   stubs/iniciar-auxiliar.sh --soporte | --terminos | --pp-escribir 'C:\x.json' | --pp-leer 'C:\x.json'
set -euo pipefail
raiz=$(cd "$(dirname "$0")/.." && pwd)
wine=/usr/lib/wine/wine64
export WINEPREFIX=${WINEPREFIX:-$HOME/.wine-interviewer}
export WINEDEBUG=${WINEDEBUG:--all}

if [ ! -x "$wine" ] || ! command -v xvfb-run >/dev/null; then
  apt-get update && apt-get install -y --no-install-recommends wine64 xvfb xauth fonts-liberation
fi

salida=$raiz/Auxiliar/bin/win-x64
dotnet publish "$raiz/Auxiliar/Auxiliar.csproj" -c Release -r win-x64 --self-contained -o "$salida" >&2

en_pantalla() { if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a "$@"; fi; }

if [ ! -f "$WINEPREFIX/.fuentes-interviewer" ]; then
  en_pantalla bash -c '
    w=$1
    "$w" reg add "HKCU\\Software\\Wine\\Fonts\\Replacements" /v Consolas /t REG_SZ /d "Liberation Mono" /f
    for f in "Segoe UI" "Microsoft Sans Serif" Arial; do
      "$w" reg add "HKCU\\Software\\Wine\\Fonts\\Replacements" /v "$f" /t REG_SZ /d "Liberation Sans" /f
    done' _ "$wine" >&2
  touch "$WINEPREFIX/.fuentes-interviewer"
fi

mkdir -p "$WINEPREFIX/drive_c/ProgramData/InterViewerAgente"
cp "$raiz/stubs/soporte.json" "$WINEPREFIX/drive_c/ProgramData/InterViewerAgente/soporte.json"

en_pantalla "$wine" "$salida/Auxiliar.exe" "$@"
