#!/usr/bin/env bash
# Stand-in for the Mars device's web server (a device, not rebuilt here): serves FOLDER over HTTP
# on 127.0.0.1:PORT with Python's http.server, whose directory listings are the HTML pages the
# program reads. FOLDER holds pictures/<yyyy_mm_dd>/ with the device's .json and .png files.
# Usage: stubs/mars-device.sh FOLDER [PORT]   (PORT defaults to 8000)
exec python3 -m http.server "${2:-8000}" --bind 127.0.0.1 --directory "$1"
