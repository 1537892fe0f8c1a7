#!/bin/sh
# Stand-in for Active Directory: starts slapd on 127.0.0.1:PORT (default 3890) with ad.ldif.
# The notifier then needs USERDOMAIN=localhost:PORT and USERDNSDOMAIN=tapi.local.
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-3890}
dir=${TMPDIR:-/tmp}/tapi-ad-$port
[ -f "$dir/slapd.pid" ] && kill "$(cat "$dir/slapd.pid")" 2>/dev/null && sleep 1
rm -rf "$dir" && mkdir -p "$dir/data"
sed "s|@DIR@|$dir|g" "$here/slapd.conf" > "$dir/slapd.conf"
slapadd -f "$dir/slapd.conf" -l "$here/ad.ldif"
slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"
echo "AD-Stand-in läuft auf ldap://127.0.0.1:$port/ (USERDOMAIN=localhost:$port USERDNSDOMAIN=tapi.local)"
