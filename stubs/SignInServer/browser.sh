#!/bin/sh
# Stands in for the user's browser on machines without one: fetches the sign-in page and follows
# its redirect back to the program's loopback address. Use it as BROWSER for xdg-open:
#   BROWSER=$PWD/stubs/SignInServer/browser.sh
exec curl -sS -L -o /dev/null "$1"
