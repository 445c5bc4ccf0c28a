#!/bin/bash
# Stand-in for the ESP32 WiFi module's firmware installer (ESPFirmware/esp32_init.sh in the
# platform support's Resources/ESPFirmware.zip, run by a Prep over SSH with its folder as $1).
# There is no module to flash: it records the call in $DEVICE_LOG.
[ -z "${DEVICE_LOG:-}" ] || echo "$(date '+%b %d %H:%M:%S') device esp32_init[$$]: $*" >> "$DEVICE_LOG"
