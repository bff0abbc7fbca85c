#!/usr/bin/env bash
# Stand-in setup, not part of AdminIN: makes the plain stand-ins in stubs/ reachable on this
# Linux machine in place of Quadeno's real server and a real Windows PC. It points aide.example at
# 127.0.0.1, makes a certificate for it that Mono and PowerShell trust, brings PowerShell 7 (the
# engine's host), lays out a test root, and starts or stops the stand-in server.
#
#   setup.sh install              hosts line, certificates and their trust, pwsh
#   setup.sh prepare-root ROOT    the Windows folders a test root (ADMININ_TEST_ROOT) needs
#   setup.sh start                the stand-in server in the background (waits until it answers)
#   setup.sh stop                 ends the server that `start` started
#
# The state folder (certificates, pid file, server log) is $ADMININ_SERVER_DIR, else
# /tmp/adminin-server.
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
DIR="${ADMININ_SERVER_DIR:-/tmp/adminin-server}"
HOST=aide.example
PWSH_DIR=/opt/pwsh
PWSH_VERSION=7.6.10
# The name under which the CA joins the system's trusted roots.
CA_NAME=adminin-aide-example-ca.crt

say() { echo "setup: $*" >&2; }

# The apt packages behind the tools used below, installed only when a tool is missing.
need() {
    local tool="$1" package="$2"
    if ! command -v "$tool" >/dev/null 2>&1; then
        say "installing $package (for $tool)"
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "$package" >/dev/null
    fi
}

pwsh_path() {
    if command -v pwsh >/dev/null 2>&1; then command -v pwsh
    elif [ -x "$PWSH_DIR/pwsh" ]; then echo "$PWSH_DIR/pwsh"
    else return 1
    fi
}

hosts_line() {
    # Idempotent: only added when no line already maps 127.0.0.1 to the name.
    if ! grep -Eq "^[[:space:]]*127\.0\.0\.1[[:space:]]+([^#]*[[:space:]])?$HOST([[:space:]]|\$)" /etc/hosts; then
        echo "127.0.0.1 $HOST" >> /etc/hosts
        say "added 127.0.0.1 $HOST to /etc/hosts"
    fi
}

certificates() {
    need openssl openssl
    need update-ca-certificates ca-certificates
    need cert-sync ca-certificates-mono
    mkdir -p "$DIR"
    chmod 755 "$DIR"
    # Made once per state folder; a second install reuses them so running servers stay valid.
    if [ ! -s "$DIR/ca.crt" ] || [ ! -s "$DIR/ca.key" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
            -keyout "$DIR/ca.key" -out "$DIR/ca.crt" \
            -subj "/CN=AdminIN stand-in CA" \
            -addext "basicConstraints=critical,CA:TRUE" \
            -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
        rm -f "$DIR/server.crt" "$DIR/server.key"
        say "made the CA in $DIR"
    fi
    if [ ! -s "$DIR/server.crt" ] || [ ! -s "$DIR/server.key" ]; then
        openssl req -newkey rsa:2048 -nodes -sha256 \
            -keyout "$DIR/server.key" -out "$DIR/server.csr" -subj "/CN=$HOST" 2>/dev/null
        printf '%s\n' \
            "basicConstraints=CA:FALSE" \
            "keyUsage=critical,digitalSignature,keyEncipherment" \
            "extendedKeyUsage=serverAuth" \
            "subjectAltName=DNS:$HOST" > "$DIR/server.ext"
        openssl x509 -req -in "$DIR/server.csr" -CA "$DIR/ca.crt" -CAkey "$DIR/ca.key" \
            -CAcreateserial -days 825 -sha256 -extfile "$DIR/server.ext" \
            -out "$DIR/server.crt" 2>/dev/null
        rm -f "$DIR/server.csr" "$DIR/server.ext"
        say "made the certificate for $HOST"
    fi
    chmod 600 "$DIR/ca.key" "$DIR/server.key"
    # PowerShell (.NET on Linux) and curl read OpenSSL's store; Mono keeps its own, which
    # cert-sync fills from the system bundle that update-ca-certificates has just rebuilt.
    cp "$DIR/ca.crt" "/usr/local/share/ca-certificates/$CA_NAME"
    update-ca-certificates >/dev/null 2>&1
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 \
        || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
    say "the CA is trusted by the system store and by Mono"
}

powershell() {
    if pwsh_path >/dev/null; then
        say "pwsh: $(pwsh_path)"
        return
    fi
    command -v dotnet >/dev/null 2>&1 || { say "dotnet is missing: it brings pwsh as a tool"; exit 1; }
    dotnet tool install --tool-path "$PWSH_DIR" PowerShell --version "$PWSH_VERSION" >/dev/null
    ln -sf "$PWSH_DIR/pwsh" /usr/local/bin/pwsh
    say "installed PowerShell $PWSH_VERSION in $PWSH_DIR"
}

prepare_root() {
    local root="$1" pwsh
    pwsh="$(pwsh_path)" || { say "pwsh is missing: run install first"; exit 1; }
    pwsh="$(readlink -f "$pwsh")"
    local sys="$root/Windows/System32"
    mkdir -p "$sys/WindowsPowerShell/v1.0" "$root/Windows/Temp" "$root/Tasks"
    ln -sfn "$pwsh" "$sys/WindowsPowerShell/v1.0/powershell.exe"
    install -m 755 "$HERE/shutdown.exe" "$sys/shutdown.exe"
    touch "$root/install.log"
    # An ordinary user (a visit that is not elevated) writes its log lines, return tasks and
    # Windows Temp files here, as it may on Windows; sticky like /tmp so nobody removes another's.
    chmod 755 "$root" "$root/Windows" "$sys"
    chmod 1777 "$root/Windows/Temp" "$root/Tasks"
    chmod 666 "$root/install.log"
    say "test root ready: $root"
}

server_pid() {
    local pid
    [ -s "$DIR/server.pid" ] || return 1
    pid="$(cat "$DIR/server.pid")"
    # Only a live process that is this server counts; a reused pid is not ours.
    if [ -r "/proc/$pid/cmdline" ] && tr '\0' ' ' < "/proc/$pid/cmdline" | grep -q "server/server.py"; then
        echo "$pid"
    else
        return 1
    fi
}

answers() {
    curl -sf --max-time 3 --cacert "$DIR/ca.crt" "https://$HOST/op/state" >/dev/null 2>&1
}

start() {
    if pid="$(server_pid)"; then say "already running (pid $pid)"; return; fi
    [ -s "$DIR/server.crt" ] || { say "no certificate in $DIR: run install first"; exit 1; }
    need python3 python3
    nohup python3 "$HERE/server/server.py" --host 127.0.0.1 --port 443 \
        --cert "$DIR/server.crt" --key "$DIR/server.key" \
        </dev/null >>"$DIR/server.log" 2>&1 &
    echo $! > "$DIR/server.pid"
    for _ in $(seq 1 100); do
        if answers; then say "server running (pid $(cat "$DIR/server.pid")), log $DIR/server.log"; return; fi
        if ! server_pid >/dev/null; then break; fi
        sleep 0.1
    done
    say "the server did not answer; its log:"
    tail -n 20 "$DIR/server.log" >&2 || true
    exit 1
}

stop() {
    local pid
    if ! pid="$(server_pid)"; then say "no server of ours is running"; rm -f "$DIR/server.pid"; return; fi
    kill "$pid"
    for _ in $(seq 1 50); do
        [ -d "/proc/$pid" ] || break
        sleep 0.1
    done
    rm -f "$DIR/server.pid"
    say "server stopped (pid $pid)"
}

case "${1:-}" in
    install) hosts_line; certificates; powershell ;;
    prepare-root)
        [ -n "${2:-}" ] || { echo "usage: $0 prepare-root ROOT" >&2; exit 2; }
        prepare_root "$2" ;;
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 install | prepare-root ROOT | start | stop" >&2; exit 2 ;;
esac
