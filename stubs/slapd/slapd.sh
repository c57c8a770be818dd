#!/bin/sh
# Stand-in directory (replaces the Sun ONE / IBM / Oracle / Novell directory the product targets) for running and testing here.
# Usage: slapd.sh start <port> [dir]   fresh slapd on ldap://127.0.0.1:<port>/, data in dir (default: a new temp dir, printed)
#        slapd.sh stop [dir]
set -e
here=$(cd "$(dirname "$0")" && pwd)
case "$1" in
start)
	port=${2:?port}
	dir=${3:-$(mktemp -d)}
	mkdir -p "$dir/db"; dir=$(cd "$dir" && pwd)
	sed -e "s|@DIR@|$dir|g" -e "s|@SCHEMA@|$here/../../003_DorvinorProvisioningStorage/schema|g" \
		"$here/slapd.conf" > "$dir/slapd.conf"
	slapadd -q -f "$dir/slapd.conf" -l "$here/content.ldif"
	slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"
	n=0
	until ldapsearch -x -H "ldap://127.0.0.1:$port/" -b dc=dorvinor,dc=test -s base dn >/dev/null 2>&1; do
		n=$((n+1)); [ $n -lt 50 ] || { echo "slapd did not answer" >&2; exit 1; }
		sleep 0.1
	done
	[ -n "$3" ] || echo "$dir"
	;;
stop)
	dir=${2:-.}
	pid=$(cat "$dir/slapd.pid")
	kill "$pid"
	while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done
	;;
*)
	echo "usage: $0 start <port> [dir] | stop [dir]" >&2; exit 2
	;;
esac
