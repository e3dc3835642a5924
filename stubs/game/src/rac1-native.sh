#!/bin/sh
# Stand-in for the game: the setup copies it to build/rac1-native.exe. It says which
# renderer it runs with, takes --debug-tools, and ends with RAC1_GAME_EXIT's code (0 when unset).
echo "The game starts in $(pwd)"
for arg in "$@"; do
  [ "$arg" = "--debug-tools" ] && echo "Debug tools: on (the debug menu and overlays)"
done
if [ -n "${RAC1_GAME_EXIT:-}" ] && [ "$RAC1_GAME_EXIT" != 0 ]; then
  echo "Could not create the window: the driver offers OpenGL 3.0, the game needs OpenGL 4.6" >&2
  exit "$RAC1_GAME_EXIT"
fi
echo "[renderer] the OpenGL renderer, as this driver has no Vulkan."
sleep "${RAC1_GAME_SECONDS:-1}"
echo "The game closed"
