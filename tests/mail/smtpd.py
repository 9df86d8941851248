# The SMTP server of the e-mail tests: python3-aiosmtpd on 127.0.0.2:2525, delivering every message
# into the Maildir given as its argument (the one dovecot serves by POP3). AUTH LOGIN accepts
# orders / secret only; a sender may also send without logging in.
import signal
import sys

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult


def authenticate(server, session, envelope, mechanism, data):
    return AuthResult(success=data.login == b"orders" and data.password == b"secret", handled=False)


controller = Controller(Mailbox(sys.argv[1]), hostname="127.0.0.2", port=2525,
                        authenticator=authenticate, auth_require_tls=False)
controller.start()
signal.sigwait({signal.SIGINT, signal.SIGTERM})
controller.stop()
