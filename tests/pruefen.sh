#!/usr/bin/env bash
# Baut alles und führt alle Tests aus. Startet dafür auf 127.0.0.1 Debians OpenSSH-Server (Port 2222,
# Passwort und Schlüssel) und vsftpd (FTP mit explizitem TLS auf 2121, implizites TLS auf 9990) mit dem
# Testbenutzer bravitest, und hält sie danach wieder an.
#   bash tests/pruefen.sh          bauen, Server starten, testen, Server anhalten
#   bash tests/pruefen.sh start    nur die Server starten (zum Ausprobieren mit dem Fensterersatz)
#   bash tests/pruefen.sh stopp    die Server anhalten
set -euo pipefail
cd "$(dirname "$0")/.."
D="${TMPDIR:-/tmp}/bravitix-server"
ALS_ROOT=""; [ "$(id -u)" = 0 ] || ALS_ROOT="sudo"

stopp() {
  [ -f "$D/sshd.pid" ] && $ALS_ROOT kill "$(cat "$D/sshd.pid")" 2>/dev/null || true
  for p in "$D"/vsftpd-*.pid; do [ -f "$p" ] && $ALS_ROOT kill "$(cat "$p")" 2>/dev/null || true; done
  rm -f "$D"/*.pid
}

start() {
  if ! command -v vsftpd >/dev/null || [ ! -x /usr/sbin/sshd ]; then
    $ALS_ROOT apt-get update -q >/dev/null
    DEBIAN_FRONTEND=noninteractive $ALS_ROOT apt-get install -y -q --no-install-recommends openssh-server vsftpd openssl >/dev/null
  fi
  stopp
  mkdir -p "$D"
  id bravitest >/dev/null 2>&1 || $ALS_ROOT useradd -m -s /bin/bash bravitest
  echo 'bravitest:BraviTest-1' | $ALS_ROOT chpasswd
  [ -f "$D/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$D/ssh_host_ed25519_key"
  [ -f "$D/id_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$D/id_ed25519"
  cp "$D/id_ed25519.pub" "$D/authorized_keys"
  [ -f "$D/ftp.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=bravitix-test" \
    -keyout "$D/ftp.key" -out "$D/ftp.pem" 2>/dev/null
  cat > "$D/sshd_config" <<KONF
Port 2222
ListenAddress 127.0.0.1
HostKey $D/ssh_host_ed25519_key
PidFile $D/sshd.pid
AuthorizedKeysFile $D/authorized_keys
StrictModes no
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication yes
AllowUsers bravitest
Subsystem sftp internal-sftp
KONF
  $ALS_ROOT mkdir -p /run/sshd /var/run/vsftpd/empty
  $ALS_ROOT /usr/sbin/sshd -f "$D/sshd_config"
  for art in explizit implizit; do
    if [ $art = explizit ]; then port=2121; pasv=40000; implizit=NO; else port=9990; pasv=40100; implizit=YES; fi
    cat > "$D/vsftpd-$art.conf" <<KONF
listen=YES
listen_address=127.0.0.1
listen_port=$port
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
pam_service_name=vsftpd
secure_chroot_dir=/var/run/vsftpd/empty
seccomp_sandbox=NO
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=$pasv
pasv_max_port=$((pasv + 99))
ssl_enable=YES
implicit_ssl=$implizit
rsa_cert_file=$D/ftp.pem
rsa_private_key_file=$D/ftp.key
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
ssl_ciphers=HIGH
vsftpd_log_file=$D/vsftpd-$art.log
KONF
    $ALS_ROOT vsftpd "$D/vsftpd-$art.conf" &
    echo $! > "$D/vsftpd-$art.pid"
  done
  sleep 1
}

case "${1:-}" in
  start) start; echo "Server laufen; Schlüssel: $D/id_ed25519"; exit 0 ;;
  stopp) stopp; exit 0 ;;
esac

trap stopp EXIT
start
export BRAVITIX_TEST_HOST=127.0.0.1 BRAVITIX_TEST_SSH=2222 BRAVITIX_TEST_FTP=2121 BRAVITIX_TEST_FTPS_IMPLIZIT=9990 \
  BRAVITIX_TEST_BENUTZER=bravitest BRAVITIX_TEST_PASSWORT=BraviTest-1 BRAVITIX_TEST_SCHLUESSEL="$D/id_ed25519"
dotnet build BraviTix.slnx
dotnet test BraviTix.slnx --no-build
