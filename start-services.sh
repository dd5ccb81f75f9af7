#!/usr/bin/env bash
# Starts what the parts need on this machine: PostgreSQL with the Checkout2k database (loaded from
# db/Checkout2k.sql when missing), the SQL Server stand-in (stubs/SqlServer) with the sa password
# that DBConfig.xml holds, and the registry root HKCU\SOFTWARE\Prirelix that the installer makes.
set -euo pipefail
cd "$(dirname "$0")"
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
psql_pg() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"; }
[ -n "$(psql_pg -c "SELECT 1 FROM pg_roles WHERE rolname = '$(id -un)'")" ] || psql_pg -c "CREATE ROLE \"$(id -un)\" SUPERUSER LOGIN"
if [ -z "$(psql_pg -c "SELECT 1 FROM pg_database WHERE datname = 'checkout2k'")" ]; then
    psql_pg -c "CREATE DATABASE checkout2k"
    psql -v ON_ERROR_STOP=1 -q -d checkout2k -f db/Checkout2k.sql
fi

csharp -e 'Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Prirelix");' >/dev/null

password=$(sed -n 's/.*SAPassword="\([^"]*\)".*/\1/p' DBConfigDll/DBConfig.xml)
if ! (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; then
    dotnet build -v q -nologo stubs/SqlServer/SqlServer.csproj >/dev/null
    nohup dotnet stubs/SqlServer/bin/Debug/SqlServer.dll --sa-password "$password" > /tmp/sqlserver-standin.log 2>&1 &
    for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.5; done
fi
(exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null || { cat /tmp/sqlserver-standin.log; exit 1; }
