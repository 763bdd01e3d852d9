#!/usr/bin/env bash
# Stand-in for Active Directory: starts Debian's OpenLDAP server (slapd) with AD's user schema
# (msuser.schema) on ldap://localhost:389/, loaded from sample.ldif beside this script, with
# anonymous read. Needs the Debian packages slapd and ldap-utils. Does nothing when a server
# already answers there.
set -e
url=ldap://localhost:389/
if ldapsearch -x -H "$url" -s base -b "" >/dev/null 2>&1; then exit 0; fi
here=$(cd "$(dirname "$0")" && pwd)
dir=$(mktemp -d)
mkdir "$dir/db"
cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include /etc/ldap/schema/nis.schema
include /etc/ldap/schema/msuser.schema
pidfile $dir/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "dc=example,dc=com"
directory $dir/db
CONF
slapadd -f "$dir/slapd.conf" -l "$here/sample.ldif"
slapd -f "$dir/slapd.conf" -h "$url"
for i in $(seq 50); do
    ldapsearch -x -H "$url" -s base -b "" >/dev/null 2>&1 && exit 0
    sleep 0.2
done
echo "slapd did not answer on $url" >&2
exit 1
