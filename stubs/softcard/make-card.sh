#!/usr/bin/env bash
# Stands in for the user's smart card: a SoftHSM2 token reached through PKCS#11, holding an RSA-2048
# key and its certificate issued to a person by a test CA, with a user PIN and an SO PIN (PUK).
#
#   make-card.sh                  wipes stubs/softcard/state/ and makes the default card
#   make-card.sh --label L        adds (or remakes) card L for a second person, keeping the others
#   make-card.sh --expiring       the card's certificate expires in 10 days
#   make-card.sh --blocked        the card's user PIN is locked (CKF_USER_PIN_LOCKED in the token flags)
#   make-card.sh --name N --person-id P   the person on the card (CN and serialNumber)
#   make-card.sh --clean          removes every card (the whole state directory)
#
# Use the cards with SOFTHSM2_CONF=<repo>/stubs/softcard/state/softhsm2.conf and the PKCS#11 library
# /usr/lib/softhsm/libsofthsm2.so. Needs the Debian packages softhsm2, opensc and openssl.
set -euo pipefail

here="$(cd "$(dirname "$0")" && pwd)"
state="$here/state"
module=/usr/lib/softhsm/libsofthsm2.so

default_label="Jalvetor Test Card"
label="$default_label"
name=""
person_id=""
organisation="Jalvetor Test Org"
user_pin=123456
so_pin=12345678
days=730
blocked=false

while [ $# -gt 0 ]; do
    case "$1" in
        --label) label="$2"; shift 2 ;;
        --name) name="$2"; shift 2 ;;
        --person-id) person_id="$2"; shift 2 ;;
        --expiring) days=10; shift ;;
        --blocked) blocked=true; shift ;;
        --clean) rm -rf "$state"; echo "Removed all soft cards ($state)"; exit 0 ;;
        *) echo "usage: $0 [--label L] [--name N] [--person-id P] [--expiring] [--blocked] | --clean" >&2; exit 2 ;;
    esac
done

# The default card belongs to Anna Andersson; any other label to a second person unless named.
if [ "$label" = "$default_label" ]; then
    name="${name:-Anna Andersson}"; person_id="${person_id:-197001011234}"
    rm -rf "$state"
else
    name="${name:-Bertil Berglund}"; person_id="${person_id:-198002022345}"
fi

export SOFTHSM2_CONF="$state/softhsm2.conf"
mkdir -p "$state/tokens" "$state/ca"
cat > "$SOFTHSM2_CONF" <<EOF
directories.tokendir = $state/tokens
objectstore.backend = file
log.level = ERROR
slots.removable = false
slots.mechanisms = ALL
library.reset_on_fork = false
EOF

# Test CA, made once per state directory and shared by its cards.
if [ ! -f "$state/ca/ca.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 \
        -subj "/C=SE/O=$organisation/CN=Jalvetor Test CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout "$state/ca/ca.key" -out "$state/ca/ca.crt" 2>/dev/null
fi

# Remake the card with this label if it exists.
softhsm2-util --delete-token --token "$label" >/dev/null 2>&1 || true
softhsm2-util --init-token --free --label "$label" --pin "$user_pin" --so-pin "$so_pin" >/dev/null

# Key and certificate (CN person's name, serialNumber person identifier), linked on the card by CKA_ID 01.
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT
openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$work/key.pem" 2>/dev/null
openssl req -new -key "$work/key.pem" -subj "/C=SE/O=$organisation/serialNumber=$person_id/CN=$name" -out "$work/req.csr"
printf 'keyUsage=critical,digitalSignature\nextendedKeyUsage=clientAuth\n' > "$work/ext.cnf"
openssl x509 -req -in "$work/req.csr" -CA "$state/ca/ca.crt" -CAkey "$state/ca/ca.key" -set_serial "0x$(openssl rand -hex 8)" \
    -days "$days" -sha256 -extfile "$work/ext.cnf" -outform DER -out "$work/cert.der" 2>/dev/null
openssl pkcs8 -topk8 -nocrypt -in "$work/key.pem" -outform DER -out "$work/key.der"

p11() { pkcs11-tool --module "$module" --token-label "$label" "$@" >/dev/null; }
p11 --login --pin "$user_pin" --write-object "$work/key.der" --type privkey --id 01 --label Authentication --usage-sign
p11 --login --pin "$user_pin" --write-object "$work/cert.der" --type cert --id 01 --label Authentication

# A blocked card: set CKF_USER_PIN_LOCKED (0x00040000) in the token flags SoftHSM stores in
# <tokendir>/<uuid>/token.object as attribute 0x8000534B (8-byte type, 8-byte kind 2, 8-byte value, big-endian).
if $blocked; then
    perl -e '
        my ($label, @files) = @ARGV;
        my $wanted = pack("Q>Q>Q>", 0x80005349, 3, 32) . sprintf("%-32s", $label);
        for my $file (@files) {
            open(my $fh, "+<:raw", $file) or die "$file: $!";
            local $/; my $data = <$fh>;
            next if index($data, $wanted) < 0;
            my $at = index($data, pack("Q>Q>", 0x8000534B, 2));
            die "no token flags in $file\n" if $at < 0;
            my $flags = unpack("Q>", substr($data, $at + 16, 8)) | 0x00040000;
            substr($data, $at + 16, 8) = pack("Q>", $flags);
            substr($data, 0, 8) = pack("Q>", unpack("Q>", substr($data, 0, 8)) + 1);
            seek($fh, 0, 0); print $fh $data; close($fh);
            exit 0;
        }
        die "token \"$label\" not found\n";
    ' "$label" "$state"/tokens/*/token.object
fi

serial="$(pkcs11-tool --module "$module" --list-token-slots 2>/dev/null | awk -v l="$label" '
    /token label/ { sub(/.*: /, ""); found = ($0 == l) } found && /serial num/ { sub(/.*: /, ""); print; exit }')"
echo "Soft card \"$label\" (serial $serial) for $name ($person_id): PIN $user_pin, PUK $so_pin, certificate valid $days days$($blocked && echo ', PIN blocked')"
echo "SOFTHSM2_CONF=$SOFTHSM2_CONF"
