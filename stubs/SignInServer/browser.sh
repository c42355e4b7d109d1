#!/bin/sh
# Stands in for the user's browser on machines without one: fetches the sign-in page and follows
# its redirect back to the program's loopback address; a page holding a <form method="post"> (MSAL's
# form_post) has its hidden fields posted to the form's action. Use it as BROWSER for xdg-open:
#   BROWSER=$PWD/stubs/SignInServer/browser.sh
# An HTTPS sign-in page is checked against $SSL_CERT_FILE when set (Debian's curl ignores the variable).
set -e
page=$(curl -sS -L ${SSL_CERT_FILE:+--cacert "$SSL_CERT_FILE"} "$1")
case "$page" in *'<form method="post"'*) ;; *) exit 0 ;; esac
action=$(printf '%s' "$page" | sed -n 's/.*<form method="post" action="\([^"]*\)".*/\1/p' | sed 's/&amp;/\&/g')
set --
IFS='
'
for field in $(printf '%s' "$page" | grep -o '<input type="hidden" name="[^"]*" value="[^"]*"' | sed 's/.*name="\([^"]*\)" value="\([^"]*\)"/\1=\2/'); do
  set -- "$@" --data-urlencode "$field"
done
exec curl -sS -o /dev/null "$@" "$action"
