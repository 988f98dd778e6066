#!/usr/bin/python3
"""
Stand-in for the SMTP server that receives the shell's report e-mails (001 Utils/EmailSender.cs:
MailKit, TLS from the start, then login with the report address and password). Runs Debian's
python3-aiosmtpd with implicit TLS and AUTH LOGIN/PLAIN for one configured user, and keeps each
received mail as a .eml file in the output folder (written whole, then renamed into place).

Usage: /usr/bin/python3 server.py [--host 127.0.0.1] [--port 8465] [--user report@vendor.example]
         [--password REPORT_EMAIL_PASSWORD] [--out-dir ./received-mail] [--cert FILE] [--key FILE]
Each option can also come from the environment: SMTP_HOST, SMTP_PORT, SMTP_USER, SMTP_PASSWORD,
SMTP_OUT_DIR, SMTP_CERT, SMTP_KEY. The certificate and key come from make-cert.sh beside this file
(folder /usr/local/share/melvevik-smtp, or $SMTP_CERT_DIR for both scripts).
Prints "listening on HOST:PORT" once it accepts connections; stops on SIGINT/SIGTERM.
"""
import argparse
import logging
import os
import signal
import ssl
import sys
import threading
import time
import warnings

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

CERT_DIR = os.environ.get("SMTP_CERT_DIR", "/usr/local/share/melvevik-smtp")


class MailKeeper:
    def __init__(self, out_dir):
        self.out_dir = out_dir
        self.count = 0
        self.lock = threading.Lock()

    async def handle_DATA(self, server, session, envelope):
        with self.lock:
            self.count += 1
            name = "%s-%04d.eml" % (time.strftime("%Y%m%d-%H%M%S"), self.count)
        path = os.path.join(self.out_dir, name)
        with open(path + ".part", "wb") as f:
            f.write(envelope.original_content)
        os.replace(path + ".part", path)
        print("received mail from %s to %s -> %s" % (envelope.mail_from, ", ".join(envelope.rcpt_tos), path), flush=True)
        return "250 Message accepted for delivery"


def make_authenticator(user, password):
    def authenticate(server, session, envelope, mechanism, auth_data):
        ok = (isinstance(auth_data, LoginPassword)
              and auth_data.login.decode("utf-8", "replace") == user
              and auth_data.password.decode("utf-8", "replace") == password)
        if not ok:
            print("rejected login for %r" % getattr(auth_data, "login", b""), flush=True)
        return AuthResult(success=ok, handled=False)
    return authenticate


def main():
    env = os.environ.get
    p = argparse.ArgumentParser(description="SMTP (implicit TLS + login) stand-in that keeps mails as .eml files")
    p.add_argument("--host", default=env("SMTP_HOST", "127.0.0.1"))
    p.add_argument("--port", type=int, default=int(env("SMTP_PORT", "8465")))
    p.add_argument("--user", default=env("SMTP_USER", "report@vendor.example"))
    p.add_argument("--password", default=env("SMTP_PASSWORD", "REPORT_EMAIL_PASSWORD"))
    p.add_argument("--out-dir", default=env("SMTP_OUT_DIR", "received-mail"))
    p.add_argument("--cert", default=env("SMTP_CERT", os.path.join(CERT_DIR, "localhost.crt")))
    p.add_argument("--key", default=env("SMTP_KEY", os.path.join(CERT_DIR, "localhost.key")))
    a = p.parse_args()

    warnings.filterwarnings("ignore", message="Requiring AUTH while not requiring TLS")
    logging.getLogger("mail.log").setLevel(logging.ERROR)
    os.makedirs(a.out_dir, exist_ok=True)
    context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    context.load_cert_chain(a.cert, a.key)

    # The listener speaks TLS from the first byte, so login needs no STARTTLS
    # (auth_require_tls only looks at STARTTLS).
    controller = Controller(MailKeeper(a.out_dir), hostname=a.host, port=a.port, ssl_context=context,
                            server_hostname="localhost", authenticator=make_authenticator(a.user, a.password),
                            auth_required=True, auth_require_tls=False)
    controller.start()
    print("listening on %s:%d, mails to %s" % (a.host, a.port, os.path.abspath(a.out_dir)), flush=True)

    stop = threading.Event()
    signal.signal(signal.SIGTERM, lambda *_: stop.set())
    signal.signal(signal.SIGINT, lambda *_: stop.set())
    stop.wait()
    controller.stop()
    return 0


if __name__ == "__main__":
    sys.exit(main())
