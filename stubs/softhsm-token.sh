#!/usr/bin/env bash
# Sets up the SoftHSM2 stand-in for a PKCS#11 token: a token with a label and a user PIN, an RSA
# 2048 key pair and its self-signed certificate under one CKA_ID, the certificate object labelled.
#
#   stubs/softhsm-token.sh [--label L] [--pin P] [--so-pin P] [--cert-label L] [--no-key]
#                          [--link [PATH]]
#
# The token lives under $SOFTHSM2_CONF's tokendir; when SOFTHSM2_CONF is unset, or names a file
# that does not exist yet, the configuration is written there (default
# ${TMPDIR:-/tmp}/websigner-softhsm/softhsm2.conf, tokens beside it). A token with the same label
# is replaced. --no-key leaves the private key out (a certificate whose key is missing).
# Export the printed SOFTHSM2_CONF for the client.
# --link makes the client's scan find the library: a symlink to libsofthsm2.so named keyos.dll
# (a bare name of Pkcs11LibraryName.LibNames) in /usr/local/lib (one of its search folders), a
# name no real Linux library has. An existing file there that is not such a link is left alone.
# Needs the Debian packages softhsm2, opensc (pkcs11-tool) and openssl.
set -euo pipefail

label="WebSigner Token"
pin="1234"
so_pin="12345678"
cert_label="WebSigner Certificate"
link=""
key=1
while [ $# -gt 0 ]; do
  case "$1" in
    --label) label="$2"; shift 2 ;;
    --pin) pin="$2"; shift 2 ;;
    --so-pin) so_pin="$2"; shift 2 ;;
    --cert-label) cert_label="$2"; shift 2 ;;
    --no-key) key=0; shift ;;
    --link)
      link="/usr/local/lib/keyos.dll"
      if [ $# -gt 1 ] && [ "${2#--}" = "$2" ]; then link="$2"; shift; fi
      shift ;;
    *) echo "unknown argument: $1" >&2; exit 2 ;;
  esac
done

lib=""
for candidate in /usr/lib/softhsm/libsofthsm2.so /usr/lib/x86_64-linux-gnu/softhsm/libsofthsm2.so; do
  if [ -f "$candidate" ]; then lib="$candidate"; break; fi
done
missing=""
[ -n "$lib" ] && command -v softhsm2-util >/dev/null || missing="$missing softhsm2"
command -v pkcs11-tool >/dev/null || missing="$missing opensc"
command -v openssl >/dev/null || missing="$missing openssl"
if [ -n "$missing" ]; then
  echo "softhsm-token.sh: missing; install the Debian packages:$missing (apt-get install$missing)" >&2
  exit 1
fi

if [ -n "$link" ] && { [ -e "$link" ] || [ -L "$link" ]; } \
    && { [ ! -L "$link" ] || [ "$(readlink -f "$link")" != "$(readlink -f "$lib")" ]; }; then
  echo "softhsm-token.sh: $link exists and is not a link to $lib; left alone" >&2
  exit 1
fi

conf="${SOFTHSM2_CONF:-${TMPDIR:-/tmp}/websigner-softhsm/softhsm2.conf}"
if [ ! -f "$conf" ]; then
  mkdir -p "$(dirname "$conf")/tokens"
  printf 'directories.tokendir = %s\nobjectstore.backend = file\nlog.level = ERROR\n' \
    "$(cd "$(dirname "$conf")" && pwd)/tokens" > "$conf"
fi
export SOFTHSM2_CONF="$conf"
tokendir="$(sed -n 's/^ *directories.tokendir *= *//p' "$conf")"
mkdir -p "$tokendir"

softhsm2-util --delete-token --token "$label" >/dev/null 2>&1 || true
softhsm2-util --init-token --free --label "$label" --pin "$pin" --so-pin "$so_pin" >/dev/null

work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 365 -subj "/CN=$cert_label" \
  -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
openssl x509 -in "$work/cert.pem" -outform DER -out "$work/cert.der"
id="01"
if [ "$key" = 1 ]; then
  softhsm2-util --import "$work/key.pem" --token "$label" --label "$cert_label" --id "$id" --pin "$pin" >/dev/null
fi
pkcs11-tool --module "$lib" --token-label "$label" --login --pin "$pin" \
  --write-object "$work/cert.der" --type cert --id "$id" --label "$cert_label" >/dev/null

if [ -n "$link" ] && [ ! -L "$link" ]; then
  mkdir -p "$(dirname "$link")"
  ln -s "$lib" "$link"
fi

echo "SOFTHSM2_CONF=$conf"
echo "LIBRARY=$lib"
echo "TOKEN_LABEL=$label"
echo "PIN=$pin"
echo "CERTIFICATE_LABEL=$cert_label"
echo "CKA_ID=$id"
[ "$key" = 1 ] || echo "PRIVATE_KEY=none"
[ -z "$link" ] || echo "LINK=$link"
