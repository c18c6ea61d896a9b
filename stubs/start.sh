#!/usr/bin/env bash
# Starts the stand-ins that ssisGen and its tests need on this machine, installing what is missing;
# safe to run again. Debian's Kerberos, a local realm EXAMPLE, stands in for the Windows sign-in that
# Integrated Security uses; stubs/SqlServer stands in for SQL Server at db-server.example, which a
# line in /etc/hosts points at this machine.
set -e
cd "$(dirname "$0")/.."

missing=""
for package in mono-devel krb5-kdc krb5-admin-server krb5-user; do
  dpkg-query -W -f='${Status}' "$package" 2>/dev/null | grep -q 'ok installed' || missing="$missing $package"
done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

grep -q ' db-server\.example' /etc/hosts || echo '127.0.0.1 db-server.example' >> /etc/hosts

cat > /etc/krb5.conf <<'CONF'
[libdefaults]
    default_realm = EXAMPLE
    dns_lookup_kdc = false
    rdns = false
[realms]
    EXAMPLE = {
        kdc = 127.0.0.1
    }
[domain_realm]
    .example = EXAMPLE
CONF

keytab=/var/lib/krb5kdc/user.keytab
if [ ! -f "$keytab" ]; then
  kdb5_util create -s -r EXAMPLE -P "$(head -c 24 /dev/urandom | base64)"
  kadmin.local -q "addprinc -randkey user"
  kadmin.local -q "addprinc -randkey MSSQLSvc/db-server.example"
  kadmin.local -q "ktadd -k $keytab user"
fi
pgrep -x krb5kdc >/dev/null || krb5kdc
for _ in $(seq 30); do kinit -k -t "$keytab" user 2>/dev/null && break; sleep 1; done
klist -s

answers() { (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; }
if ! answers; then
  dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q
  setsid mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe >/tmp/sqlserver-stand-in.log 2>&1 </dev/null &
  for _ in $(seq 60); do answers && break; sleep 1; done
fi
answers || { echo "The SQL Server stand-in does not answer on port 1433" >&2; exit 1; }
