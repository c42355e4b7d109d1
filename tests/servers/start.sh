#!/usr/bin/env bash
# Starts the local test servers on 127.0.0.1 (idempotent): radicale (CardDAV, :5232),
# dovecot (IMAP :10143, POP3 :10110, no TLS) and aiosmtpd (SMTP :10025, delivering every
# message into alice's Maildir, which dovecot serves), and the sign-in stand-in (:5300) whose
# tokens dovecot (XOAUTH2) and radicale (Bearer) accept. Users: alice:alicepw, bob:bobpw, carol:carolpw.
# State lives under $IXVAREN_SERVERS (default /tmp/ixvaren-servers). `start.sh stop` stops them.
set -eu
DIR=${IXVAREN_SERVERS:-/tmp/ixvaren-servers}
HERE=$(cd "$(dirname "$0")" && pwd)
USERS="alice:alicepw bob:bobpw carol:carolpw"

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_up() { for _ in $(seq 50); do up "$1" && return 0; sleep 0.2; done; echo "port $1 did not open" >&2; return 1; }

if [ "${1:-}" = stop ]; then
  for p in "$DIR"/*.pid; do [ -f "$p" ] && kill "$(cat "$p")" 2>/dev/null; rm -f "$p"; done
  [ -f "$DIR/dovecot/dovecot.conf" ] && doveadm -c "$DIR/dovecot/dovecot.conf" stop 2>/dev/null || true
  exit 0
fi

for cmd in radicale dovecot /usr/bin/python3; do command -v $cmd >/dev/null || { echo "missing $cmd (see .ci/run for the packages)" >&2; exit 1; }; done
mkdir -p "$DIR/radicale/collections" "$DIR/dovecot" "$DIR/mail"

# Sign-in stand-in (stubs/SignInServer), signing in alice; dovecot and radicale check its tokens at /introspect.
if ! up 5300; then
  dotnet build "$HERE/../../stubs/SignInServer/SignInServer.csproj" -nologo -v q >/dev/null
  nohup dotnet "$HERE/../../stubs/SignInServer/bin/Debug/net10.0/SignInServer.dll" --port 5300 --user alice > "$DIR/signin.log" 2>&1 &
  echo $! > "$DIR/signin.pid"
fi

# CardDAV, with passwords or the stand-in's bearer tokens
if ! up 5232; then
  : > "$DIR/radicale/users"
  for u in $USERS; do echo "$u" >> "$DIR/radicale/users"; done
  sed "s#@DIR@#$DIR#g" "$HERE/radicale.conf" > "$DIR/radicale/config"
  PYTHONPATH="$HERE/../../stubs/SignInServer" nohup /usr/bin/python3 -m radicale --config "$DIR/radicale/config" > "$DIR/radicale/log" 2>&1 &
  echo $! > "$DIR/radicale.pid"
fi

# IMAP and POP3: dovecot runs as root, the mailboxes belong to the system user `mail`.
if ! up 10143; then
  : > "$DIR/dovecot/users"
  for u in $USERS; do
    echo "${u%%:*}:{PLAIN}${u#*:}" >> "$DIR/dovecot/users"
    mkdir -p "$DIR/mail/${u%%:*}/Maildir/"{cur,new,tmp}
  done
  chown -R mail:mail "$DIR/mail"
  sed "s#@DIR@#$DIR#g" "$HERE/dovecot.conf" > "$DIR/dovecot/dovecot.conf"
  printf '%s\n' 'introspection_mode = post' 'introspection_url = http://127.0.0.1:5300/introspect' 'username_attribute = email' \
    'active_attribute = active' 'active_value = true' 'force_introspection = yes' > "$DIR/dovecot/oauth2.conf.ext"
  dovecot -c "$DIR/dovecot/dovecot.conf"
fi

# SMTP, as the mail user, into alice's Maildir.
if ! up 10025; then
  nohup setpriv --reuid=mail --regid=mail --init-groups /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:10025 \
    -c aiosmtpd.handlers.Mailbox "$DIR/mail/alice/Maildir" > "$DIR/smtp.log" 2>&1 &
  echo $! > "$DIR/smtp.pid"
fi

for p in 5300 5232 10143 10110 10025; do wait_up $p; done
echo "servers up under $DIR"
