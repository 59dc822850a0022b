#!/usr/bin/env bash
# Builds and starts everything through ./start.sh, puts its own rows into MariaDB, then calls the service as its clients do
# (the HTTP POST form on 127.0.0.1:8080). Prints "N passed, N failed" last.
cd "$(dirname "$0")/.."
./start.sh > /dev/null || exit 1
url=http://127.0.0.1:8080/simunWebService.asmx
passed=0 failed=0

mariadb -u root <<'SQL'
REPLACE INTO predial.expedientes VALUES ('TEST-1', 'Juan Pérez', 'Centro 1', 150000, 1200.5);
REPLACE INTO simunws.responsables VALUES ('TEST', 'Tesorería de pruebas');
REPLACE INTO simunws.conceptos VALUES ('TEST-C1', 'TEST', 'Licencia de funcionamiento'), ('TEST-C2', 'TEST', 'Multa de tránsito');
REPLACE INTO simunws.subconceptos VALUES ('TEST-C1', 'S1', 'Giro comercial');
SQL

# call METHOD FIELD=VALUE...: the method's answer through the HTTP POST form.
call() {
    local method=$1 field form=()
    shift
    for field; do form+=(--data-urlencode "$field"); done
    curl -s "${form[@]}" "$url/$method"
}

# check NAME TEXT FRAGMENT...: passes when TEXT holds every FRAGMENT, and none of those written !FRAGMENT.
check() {
    local name=$1 text=$2 want
    shift 2
    for want; do
        if [[ $want == !* && $text == *"${want#!}"* || $want != !* && $text != *"$want"* ]]; then
            echo "FAIL $name: '$want' against: $text"
            failed=$((failed + 1))
            return
        fi
    done
    echo "ok $name"
    passed=$((passed + 1))
}

order() {
    call generaOrdenPago "oPagoJson={\"nombre\":\"Juan Pérez\",\"direccion\":\"Centro 1\",\"ciudad\":\"Centro\",\"colonia\":\"Centro\",\"concepto\":\"Pago\",
        \"rfc\":\"PEJJ800101\",\"numTram\":\"T-1\",\"resp\":\"$1\",\"conceptos\":[
        {\"con\":\"TEST-C1\",\"subcon\":\"S1\",\"desccon\":\"Licencia\",\"cantidad\":\"1\",\"cantidad2\":\"1\",\"pRecargos\":\"0\",\"importe\":\"100.5\"},
        {\"con\":\"$2\",\"subcon\":\"\",\"desccon\":\"Multa\",\"cantidad\":\"2\",\"cantidad2\":\"1\",\"pRecargos\":\"0\",\"importe\":\"20\"}]}"
}

check "WSDL lists the six methods" "$(curl -s "$url?WSDL")" 'operation name="expedientePredial"' 'operation name="conceptos"' \
    'operation name="subconceptos"' 'operation name="responsables"' 'operation name="estatusOrdenPago"' 'operation name="generaOrdenPago"'
check "expedientePredial" "$(call expedientePredial exp=TEST-1)" '"exp": "TEST-1"' '"propietario": "Juan Pérez"' '"adeudo": 1200.5' '"hasError": false'
check "conceptos filters by office and part of the name" "$(call conceptos resp=TEST con= nomcon=multa)" '"con": "TEST-C2"' '!TEST-C1' '"hasError": false'
check "conceptos filters by code" "$(call conceptos resp=TEST con=TEST-C1 nomcon=)" '"nomcon": "Licencia de funcionamiento"' '!TEST-C2'
check "subconceptos" "$(call subconceptos con=TEST-C1)" '"subcon": "S1"' '"nomsubcon": "Giro comercial"' '"hasError": false'
check "responsables" "$(call responsables resp= nomresp='pruebas')" '"resp": "TEST"' '"nomresp": "Tesorería de pruebas"'

answer=$(order TEST TEST-C2)
[[ $answer =~ \"ordenPago\":\ \"([0-9]{12})\" ]] && number=${BASH_REMATCH[1]}
check "generaOrdenPago with two conceptos" "$answer" "\"ordenPago\": \"$number\"" '"totalOrdenPago": 120.5' '"hasError": false'
check "estatusOrdenPago of that order" "$(call estatusOrdenPago ordenPago="$number")" '"con": "TEST-C1"' '"con": "TEST-C2"' '"estatus": "pendiente"' '"hasError": false'
check "phpArray on a nested object" "$(csharp -r:src/bin/Newtonsoft.Json.dll -r:src/bin/webTellalixService.dll -e 'System.Console.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(
    new webTellalixService.simunWebService().phpArray("{\"a\":1,\"b\":{\"c\":\"x\",\"d\":[{\"e\":\"y\"}]}}")));')" '{"a":"1","b":{"c":"x","d":{"e":"y"}}}'

check "a search with no result" "$(call subconceptos con=TEST-NONE)" '"hasError": true' '"ErrorDetallado": "La búsqueda no obtuvo ningún resultado..."'
check "generaOrdenPago for an office that doesn't exist" "$(order TEST-NONE TEST-C2)" '"hasError": true' '"ErrorDetallado": "La búsqueda no obtuvo ningún resultado..."'
next=$(printf '%012d' $((10#$number + 1)))
check "orders of one office get consecutive numbers" "$(order TEST TEST-C2)" "\"ordenPago\": \"$next\""
check "an insert that the procedure refuses" "$(order TEST TEST-NONE)" '"hasError": true' '"ErrorDetallado": "El concepto TEST-NONE no existe"'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
