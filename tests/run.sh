#!/usr/bin/env bash
# Installs what the tests need (as root on Debian), starts a throwaway OpenSSH server on 127.0.0.1
# with a login user of its own, builds and runs every test, then stops the server.
set -euo pipefail
cd "$(dirname "$0")/.."

if [ ! -x /usr/sbin/sshd ] || ! command -v gcc >/dev/null; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q openssh-server gcc
fi

work=$(mktemp -d)
user=rp-sftp-test
password=$(head -c 18 /dev/urandom | base64 | tr -dc A-Za-z0-9)
id "$user" >/dev/null 2>&1 || useradd --create-home --shell /bin/bash "$user"
echo "$user:$password" | chpasswd
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
ssh-keygen -q -t ed25519 -N '' -f "$work/host_key"
cat > "$work/sshd_config" <<CONFIG
ListenAddress 127.0.0.1
Port $port
HostKey $work/host_key
PidFile $work/sshd.pid
PasswordAuthentication yes
UsePAM no
AllowUsers $user
Subsystem sftp internal-sftp
CONFIG
mkdir -p /run/sshd
/usr/sbin/sshd -f "$work/sshd_config" -E "$work/sshd.log"
trap 'kill "$(cat "$work/sshd.pid")" 2>/dev/null || true; rm -rf "$work"' EXIT

export RP_SFTP_HOST=127.0.0.1 RP_SFTP_PORT=$port RP_SFTP_USER=$user RP_SFTP_PASSWORD=$password RP_SFTP_ROOT=/home/$user
mkdir -p "$work/data" "$work/prerelease-data"
XDG_DATA_HOME=$work/data dotnet test ReleasePublisher.slnx --filter 'Build!=Prerelease'
# The version decides what a prerelease build does, so those tests run on a prerelease build.
XDG_DATA_HOME=$work/prerelease-data dotnet test tests/ReleasePublisher.Tests -c Release -p:Version=0.5.0-beta.1 --filter 'Build=Prerelease'
