#!/usr/bin/env bash
# Starts or stops the web service and the console here, on 127.0.0.1, with what they use:
# the stand-in directory (stubs/slapd), the SQL Server stand-in (stubs/TdsServer) and
# fastcgi-mono-server4 behind nginx.
#   start.sh start [--empty]   (--empty: no settings, for first-time setup from the console)
#   start.sh stop
# Ports: PORT (web, 8080), LDAP_PORT (3890), SQL_PORT (14330).
# State (settings registry, directory, logs) goes to STATE (default .run/).
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
PORT=${PORT:-8080}; LDAP_PORT=${LDAP_PORT:-3890}; SQL_PORT=${SQL_PORT:-14330}
STATE=${STATE:-$root/.run}
export MONO_REGISTRY_PATH=$STATE/registry
export DORVINOR_ACCOUNTS=${DORVINOR_ACCOUNTS:-$root/stubs/accounts.txt}
export LD_LIBRARY_PATH=$root/stubs/native/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}

# setting KEY\PATH NAME VALUE: writes one value of HKLM\Software\Dorvinor\PM\Server into Mono's registry.
setting() {
	local dir=$MONO_REGISTRY_PATH/LocalMachine/software/dorvinor/pm/server/$(echo "$1" | tr 'A-Z\\' 'a-z/')
	mkdir -p "$dir"; [ -f "$dir/values.xml" ] || echo '<values>' > "$dir/values.xml"
	sed -i '/^<\/values>$/d' "$dir/values.xml"
	printf '<value name="%s"\ntype="string">%s</value>\n</values>\n' "$2" "$3" >> "$dir/values.xml"
}

stop() {
	[ -f "$STATE/nginx.pid" ] && nginx -c "$STATE/nginx.conf" -s stop 2>/dev/null || true
	[ -f "$STATE/fastcgi.pid" ] && kill "$(cat "$STATE/fastcgi.pid")" 2>/dev/null || true
	[ -f "$STATE/tds.pid" ] && kill "$(cat "$STATE/tds.pid")" 2>/dev/null || true
	[ -f "$STATE/slapd/slapd.pid" ] && "$root/stubs/slapd/slapd.sh" stop "$STATE/slapd" 2>/dev/null || true
	rm -f "$STATE"/*.pid
}

start() {
	stop
	rm -rf "$STATE"; mkdir -p "$STATE/tmp" "$STATE/slapd" "$MONO_REGISTRY_PATH"
	"$root/stubs/slapd/slapd.sh" start "$LDAP_PORT" "$STATE/slapd"
	dotnet "$root/stubs/TdsServer/bin/Debug/net10.0/TdsServer.dll" port=$SQL_PORT data="$STATE/sql" user=sa password=SqlPass1 >"$STATE/tds.log" 2>&1 &
	echo $! > "$STATE/tds.pid"
	for _ in $(seq 100); do grep -q listening "$STATE/tds.log" && break; sleep 0.1; done
	if [ "${1:-}" != "--empty" ]; then
		local s='Storage\SunOne' base=dc=dorvinor,dc=test
		setting Storage StorageType SunOne
		setting "$s" Server "127.0.0.1:$LDAP_PORT"
		setting "$s" Root "$base"
		setting "$s" UserPath "ou=Users,$base"
		setting "$s" RootCO "ou=Credentials,$base"
		setting "$s" GroupDN "cn=PMAdmins,ou=Groups,$base"
		setting EventLog DBType SQL
		setting EventLog Server "127.0.0.1,$SQL_PORT"
		# Until the log is initialized its catalog is missing: no retry (10 s each) and no pool, which would
		# keep answering that error for a while after the catalog is created.
		setting EventLog ConnectionString 'Data Source=%SERVER%;Initial Catalog=%CATALOG%;User ID=sa;Password=SqlPass1;ConnectRetryCount=0;Pooling=false'
	fi
	# Mono's LDAP client (under System.DirectoryServices) can fail on its reader thread when a connection
	# closes; a copy of the host with the legacy unhandled-exception policy keeps the service up.
	cp /usr/lib/mono/4.5/fastcgi-mono-server4.exe "$STATE/"
	echo '<configuration><dllmap dll="fpm_helper" target="libfpm_helper.so"/><runtime><legacyUnhandledExceptionPolicy enabled="1"/></runtime></configuration>' \
		> "$STATE/fastcgi-mono-server4.exe.config"
	TMPDIR=$STATE/tmp mono "$STATE/fastcgi-mono-server4.exe" --socket=unix --filename=$STATE/fastcgi.sock \
		--applications=/UPWebService:$root/005_UPWebService/,/Console:$root/004_Dorvinor/ >"$STATE/fastcgi.log" 2>&1 &
	echo $! > "$STATE/fastcgi.pid"
	for _ in $(seq 300); do [ -S "$STATE/fastcgi.sock" ] && break; sleep 0.1; done
	chmod 666 "$STATE/fastcgi.sock"
	sed -e "s|@STATE@|$STATE|g" -e "s|@ROOT@|$root|g" -e "s|@PORT@|$PORT|g" \
		"$root/stubs/nginx.conf" > "$STATE/nginx.conf"
	nginx -c "$STATE/nginx.conf"
	echo "service: http://127.0.0.1:$PORT/UPWebService/UserProvisioning.asmx  console: http://127.0.0.1:$PORT/Console/"
}

case "${1:-}" in
start) shift; start "$@" ;;
stop) stop ;;
*) echo "usage: $0 start [--empty] | stop" >&2; exit 2 ;;
esac
