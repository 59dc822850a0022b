#!/usr/bin/env bash
# Builds and starts everything through ./start.sh, then calls the service as its clients do. Prints "N passed, N failed" last.
cd "$(dirname "$0")/.."
./start.sh > /dev/null || exit 1
url=http://127.0.0.1:8080/simunWebService.asmx
passed=0 failed=0

# check NAME TEXT FRAGMENT...: passes when TEXT holds every FRAGMENT.
check() {
    local name=$1 text=$2 want
    shift 2
    for want; do
        if [[ $text != *"$want"* ]]; then
            echo "FAIL $name: '$want' not in: $text"
            failed=$((failed + 1))
            return
        fi
    done
    echo "ok $name"
    passed=$((passed + 1))
}

check "WSDL lists the six methods" "$(curl -s "$url?WSDL")" 'operation name="expedientePredial"' 'operation name="conceptos"' \
    'operation name="subconceptos"' 'operation name="responsables"' 'operation name="estatusOrdenPago"' 'operation name="generaOrdenPago"'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
