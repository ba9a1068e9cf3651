#!/usr/bin/env bash
# Stand-in for a code-signing authority and the agent's build: makes a test root CA with its CRL and
# a code-signing certificate whose subject has the CN that MSICertification expects, trusts the root
# and its CRL in Mono's certificate store, and builds the agent stand-in at each VERSION as
# OUT/BrowserAgent-VERSION.exe, with a signed copy OUT/BrowserAgent-VERSION-signed.exe and one
# signed by the root itself, OUT/BrowserAgent-VERSION-root-signed.exe.
# Usage: signing.sh OUT VERSION...
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$1/ca"
out="$(cd "$1" && pwd)"; shift
cd "$out/ca"
if [ ! -f root.crl ]; then
  cat > ca.cnf <<'CNF'
[ca]
default_ca = test_ca
[test_ca]
database = index.txt
crlnumber = crlnumber
default_md = sha256
default_crl_days = 3650
crl_extensions = crl_ext
[crl_ext]
authorityKeyIdentifier = keyid:always
[root]
basicConstraints = critical,CA:true
keyUsage = critical,keyCertSign,cRLSign
subjectKeyIdentifier = hash
[signing]
basicConstraints = CA:false
keyUsage = critical,digitalSignature
extendedKeyUsage = codeSigning
authorityKeyIdentifier = keyid
CNF
  : > index.txt; echo 01 > crlnumber
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Briravo Technology Root" \
    -keyout root.key -out root.pem -config ca.cnf -extensions root 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=Briravo Technology/O=Test" -keyout signing.key -out signing.csr 2>/dev/null
  openssl x509 -req -in signing.csr -CA root.pem -CAkey root.key -set_serial 2 -days 3650 \
    -extfile ca.cnf -extensions signing -out signing.pem 2>/dev/null
  openssl ca -config ca.cnf -gencrl -keyfile root.key -cert root.pem -out root.crl.pem 2>/dev/null
  openssl crl -in root.crl.pem -outform DER -out root.crl
  openssl x509 -in root.pem -outform DER -out root.cer
fi
certmgr -add -c Trust root.cer >/dev/null
certmgr -add -crl CA root.crl >/dev/null
cd "$out"
for version in "$@"; do
  printf '[assembly: System.Reflection.AssemblyVersion("%s")]\n[assembly: System.Reflection.AssemblyInformationalVersion("%s")]\n' \
    "$version" "$version" > "ca/version.cs"
  mcs -nologo -out:"BrowserAgent-$version.exe" "$here/BrowserAgent/Program.cs" ca/version.cs
  rm -f "BrowserAgent-$version-"*signed.exe
  osslsigncode sign -h sha1 -certs ca/signing.pem -key ca/signing.key \
    -in "BrowserAgent-$version.exe" -out "BrowserAgent-$version-signed.exe" >/dev/null
  osslsigncode sign -h sha1 -certs ca/root.pem -key ca/root.key \
    -in "BrowserAgent-$version.exe" -out "BrowserAgent-$version-root-signed.exe" >/dev/null
done
