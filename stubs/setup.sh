#!/usr/bin/env bash
# Starts on this machine what the service and its tests need, each a stand-in for a part that
# can't be had here: PostgreSQL with the schema (databases nfse and nfse_teste, user nfse), a
# self-signed test certificate in Mono's store (for the company's certificate) and a CUPS-PDF
# queue named PDF (for the printer; pages land in ~/PDF). Safe to run again.
set -e
cd "$(dirname "$0")/.."
pg_ctlcluster 15 main start 2>/dev/null || true
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='nfse'\"" | grep -q 1 ||
  su postgres -c "psql -qc \"CREATE ROLE nfse LOGIN PASSWORD 'nfse'\""
for db in nfse nfse_teste; do
  if ! su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='$db'\"" | grep -q 1; then
    su postgres -c "createdb -O nfse $db"
    PGPASSWORD=nfse psql -q -h 127.0.0.1 -U nfse -d $db -f src/schema.sql
  fi
done
# Mono's store fails to find the private key of a few keys (about 1 in 30): make another one then.
tem_chave() {
  csharp -e 'var s = new System.Security.Cryptography.X509Certificates.X509Store("My"); s.Open(0);
    foreach (var c in s.Certificates) if (c.Subject.Contains("NFSe Teste QUAVIREX") && c.HasPrivateKey) print("sim");' | grep -q sim
}
for tentativa in 1 2 3 4 5; do
  tem_chave && break
  d=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -keyout $d/key.pem -out $d/cert.pem -days 3650 \
    -subj "/CN=NFSe Teste QUAVIREX/O=Empresa Teste" 2>/dev/null
  openssl x509 -in $d/cert.pem -outform der -out $d/cert.cer
  openssl pkcs12 -export -inkey $d/key.pem -in $d/cert.pem -out $d/cert.pfx -passout pass:teste \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  certmgr -add -c My $d/cert.cer >/dev/null
  certmgr -importKey -c -p teste My $d/cert.pfx >/dev/null
  rm -r $d
done
tem_chave
pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
for i in $(seq 40); do lpstat -r >/dev/null 2>&1 && break; sleep 0.25; done
lpstat -v PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -E -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
