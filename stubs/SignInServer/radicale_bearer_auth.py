# Radicale auth for the local test servers (tests/servers): the htpasswd users as before, and
# "Authorization: Bearer TOKEN" checked at the sign-in stand-in's RFC 7662 introspection (this folder),
# signing in as the username it answers; a token it refuses gets 401 like a wrong password.
# radicale.conf: [auth] type = radicale_bearer_auth, with this folder on PYTHONPATH.
import json, os, secrets, urllib.parse, urllib.request
from radicale.auth import htpasswd

URL = os.environ.get("IXVAREN_SIGNIN_URL", "http://127.0.0.1:5300") + "/introspect"
CHECKED = secrets.token_hex(16)  # the password that tells login() the token was checked here


class Auth(htpasswd.Auth):
    def get_external_login(self, environ):
        header = environ.get("HTTP_AUTHORIZATION", "")
        if not header.startswith("Bearer "):
            return ()
        try:
            with urllib.request.urlopen(URL, urllib.parse.urlencode({"token": header[7:]}).encode(), timeout=5) as r:
                answer = json.load(r)
        except (OSError, ValueError):
            return ()
        return (answer.get("username", ""), CHECKED) if answer.get("active") is True else ()

    def login(self, login, password):
        return login if password == CHECKED else super().login(login, password)
