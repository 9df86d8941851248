#!/usr/bin/env bash
# Starts (start BASE) or stops (stop BASE) the mail servers of the e-mail tests, from Debian's packages:
# dovecot serves BASE/home/orders/Maildir by POP3 on 127.0.0.1:1110 (user orders, password secret),
# aiosmtpd receives SMTP on 127.0.0.2:2525 and delivers into the same Maildir.
set -euo pipefail
base=$2
here=$(cd "$(dirname "$0")" && pwd)
if [ "$1" = stop ]; then
	[ -f "$base/smtpd.pid" ] && kill "$(cat "$base/smtpd.pid")" 2>/dev/null || true
	[ -f "$base/run/master.pid" ] && kill "$(cat "$base/run/master.pid")" 2>/dev/null || true
	exit 0
fi
mkdir -p "$base/run" "$base/home/orders/Maildir/new" "$base/home/orders/Maildir/cur" "$base/home/orders/Maildir/tmp"
chown -R dovenull:dovenull "$base/home"
chmod 755 "$base"
echo 'orders:{PLAIN}secret' > "$base/users"
cat > "$base/dovecot.conf" <<CONF
protocols = pop3
listen = 127.0.0.1
base_dir = $base/run
log_path = $base/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain
first_valid_uid = 1
passdb {
  driver = passwd-file
  args = $base/users
}
userdb {
  driver = static
  args = uid=dovenull gid=dovenull home=$base/home/%u
}
mail_location = maildir:~/Maildir
pop3_uidl_format = %08Xu%08Xv
service pop3-login {
  inet_listener pop3 {
    port = 1110
  }
}
CONF
dovecot -c "$base/dovecot.conf"
runuser -u dovenull -- /usr/bin/python3 "$here/smtpd.py" "$base/home/orders/Maildir" > "$base/smtpd.log" 2>&1 &
echo $! > "$base/smtpd.pid"
for i in $(seq 50); do
	if (exec 3<>/dev/tcp/127.0.0.2/2525) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/1110) 2>/dev/null; then
		exit 0
	fi
	sleep 0.2
done
echo "mail servers did not start" >&2
cat "$base/dovecot.log" "$base/smtpd.log" >&2 || true
exit 1
