#!/usr/bin/env bash
# End-to-end tests: start.sh serves the site, curl POSTs DPD notifications through nginx and
# fastcgi-mono-server4 to default2.aspx, and each case reads the mail that the SMTP server
# printed and the exception log. Ends with "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
log=src/LicService/App_Data/exceptions.log
out=$(mktemp)
bash start.sh > "$out" 2>&1 &
server=$!
trap 'kill $server; wait $server; rm -f "$out"' EXIT
for i in $(seq 300); do
    curl -sf -o /dev/null http://127.0.0.1:8080/default2.aspx && break
    kill -0 $server 2>/dev/null || break
    sleep 1
done

# POSTs a notification; prints what the SMTP server received meanwhile
notify() {
    local before=$(wc -c < "$out")
    curl -s -o /dev/null -d "$1" http://127.0.0.1:8080/default2.aspx
    tail -c +$((before + 1)) "$out"
}
# the terms (feature bits, expiry) read back from the licence code of a mail
terms() {
    sed -n 's/.*<br>\([^.]*\)\..*/\1/p' <<< "$1" | base64 -d | head -2
}
logsize() {
    cat "$log" 2>/dev/null | wc -c
}
buyer='quantity1=1&first_name=Ann&last_name=Lee&payer_email=ann@buyer.example'

purchase_at_listed_price_mails_the_licence() {
    local mail=$(notify "sku1=QEX20&mc_gross_1=24.95&custom_1536=2026-12-01&$buyer")
    [ "$(grep -c 'MESSAGE FOLLOWS' <<< "$mail")" = 1 ] &&
    grep -q "^b'To: ann@buyer.example'" <<< "$mail" &&
    grep -q "^b'Cc: support@licensing.example'" <<< "$mail" &&
    grep -q "^b'Subject: Quarterly Express License information'" <<< "$mail" &&
    grep -q "Quarterly Express Plus" <<< "$mail" &&
    grep -q "email=ann@buyer.example; userName= Ann Lee;" <<< "$mail" &&
    grep -Eq "Serial: [0-9A-F]{5}(-[0-9A-F]{5}){3}" <<< "$mail" &&
    [ "$(terms "$mail")" = $'features=0100000000000000\nexpires=2027-12-01' ]
}

price_mismatch_gives_a_licence_with_no_feature() {
    local mail=$(notify "sku1=QEX20&mc_gross_1=9.95&custom_1536=2026-12-01&$buyer")
    [ "$(terms "$mail")" = $'features=0000000000000000\nexpires=2027-12-01' ]
}

empty_date_expires_a_year_from_today() {
    local mail=$(notify "sku1=QEX10&mc_gross_1=9.95&custom_1536=&$buyer")
    [ "$(terms "$mail")" = "features=1000000000000000"$'\n'"expires=$(date -d '+365 days' +%F)" ]
}

no_sku_sends_nothing_and_logs_nothing() {
    local size=$(logsize)
    local mail=$(notify "mc_gross_1=24.95&custom_1536=2026-12-01&$buyer")
    [ -z "$mail" ] && [ "$(logsize)" = "$size" ]
}

unreadable_date_is_logged_and_sends_nothing() {
    local size=$(logsize)
    local mail=$(notify "sku1=QEX20&mc_gross_1=24.95&custom_1536=notadate&$buyer")
    [ -z "$mail" ] && tail -c +$((size + 1)) "$log" | grep -q FormatException
}

passed=0 failed=0
for test in purchase_at_listed_price_mails_the_licence price_mismatch_gives_a_licence_with_no_feature \
    empty_date_expires_a_year_from_today no_sku_sends_nothing_and_logs_nothing unreadable_date_is_logged_and_sends_nothing; do
    if $test; then passed=$((passed + 1)); echo "ok $test"; else failed=$((failed + 1)); echo "FAILED $test"; fi
done
[ $failed = 0 ] || cat "$out"
echo "$passed passed, $failed failed"
[ $failed = 0 ]
