#!/bin/bash
# The test command: installs the Debian packages that the build, the stand-ins and the tests need,
# starts the test servers on 127.0.0.1 (vsftpd for FTP and explicit FTPS, sshd for SFTP, nginx for
# HTTPS), runs the tests and stops the servers whatever the result. Run as root.
set -e
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
apt-get update -q >/dev/null
apt-get install -y -q --no-install-recommends mono-devel ca-certificates-mono msitools libmsi-dev \
    libglib2.0-dev wixl gcc pkg-config vsftpd openssh-server nginx-light openssl >/dev/null
# On a machine with services the packages start their stock servers on 21, 22 and 80.
for s in vsftpd ssh nginx; do service $s stop >/dev/null 2>&1 || true; done

T=$(mktemp -d /tmp/zaldatec.XXXXXX)
PIDS=""
trap 'kill $PIDS 2>/dev/null; rm -rf "$T"' EXIT
chmod 755 "$T"
mkdir -m 755 "$T/home"
id zaldatec >/dev/null 2>&1 || useradd -M -s /bin/sh zaldatec
usermod -d "$T/home" zaldatec
echo zaldatec:Senha.123 | chpasswd
head -c 204800 /dev/urandom > "$T/home/grande.bin"
head -c 1024 /dev/urandom > "$T/home/pequeno.bin"
chmod 644 "$T/home/"*.bin
chown -R zaldatec "$T/home"

# A new CN each run, so that Mono's store takes the new certificate.
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=zaldatec-$(date +%s%N)" \
    -addext "subjectAltName=DNS:localhost,DNS:127.0.0.1,IP:127.0.0.1" \
    -keyout "$T/key.pem" -out "$T/cert.pem" 2>/dev/null
cp "$T/cert.pem" /usr/local/share/ca-certificates/zaldatec-teste.crt
update-ca-certificates >/dev/null 2>&1

mkdir -p /var/run/vsftpd/empty /run/sshd
cat > "$T/vsftpd.conf" <<CONF
listen=YES
listen_address=127.0.0.1
local_enable=YES
ssl_enable=YES
ssl_ciphers=HIGH
rsa_cert_file=$T/cert.pem
rsa_private_key_file=$T/key.pem
require_ssl_reuse=NO
force_local_logins_ssl=NO
force_local_data_ssl=NO
CONF
vsftpd "$T/vsftpd.conf" & PIDS="$PIDS $!"

ssh-keygen -q -t ed25519 -N '' -f "$T/hostkey"
/usr/sbin/sshd -D -f /dev/null -o ListenAddress=127.0.0.1 -o HostKey="$T/hostkey" \
    -o PasswordAuthentication=yes -o UsePAM=no -o "Subsystem=sftp internal-sftp" & PIDS="$PIDS $!"

cat > "$T/nginx.conf" <<CONF
daemon off;
pid $T/nginx.pid;
error_log $T/nginx.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:443 ssl;
        ssl_certificate $T/cert.pem;
        ssl_certificate_key $T/key.pem;
        root $T/home;
    }
}
CONF
nginx -c "$T/nginx.conf" & PIDS="$PIDS $!"

for i in $(seq 20); do
    [ "$(ss -ltn '( sport = :21 or sport = :22 or sport = :443 )' | grep -c 127.0.0.1)" -ge 3 ] && break
    sleep 0.5
done

export ZALDATEC_PASTA="$T/home" ZALDATEC_USUARIO=zaldatec ZALDATEC_SENHA=Senha.123
MONO_IOMAP=all PATH="$PWD/tests/bin/Debug/net48:$PATH" dotnet test tests/ZaldaTec.Tests.csproj "$@"
