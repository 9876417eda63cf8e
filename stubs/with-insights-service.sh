#!/usr/bin/env bash
# Runs CMD... with the Insights service replacement (stubs/InsightsService) up: maps the SDK's fixed
# host names to this machine in /etc/hosts, builds and starts the service, points SSL_CERT_FILE at
# the CA bundle it writes, runs CMD, stops the service and exits with CMD's status.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
service="$here/InsightsService"
hosts="api-insights.example dev.api.example stage.api.example api.example stage.auth.example auth.example www.google.com"
if ! grep -q "api-insights.example" /etc/hosts; then
    echo "127.0.0.1 $hosts" >> /etc/hosts
fi
dotnet build "$service/InsightsService.csproj" -c Release -nologo -v quiet
bundle="$service/run/ca-bundle.crt"
rm -rf "$service/run"
(cd "$service" && exec dotnet bin/Release/net10.0/InsightsService.dll) > "$here/insights-service.log" 2>&1 &
pid=$!
trap 'kill $pid 2>/dev/null || true' EXIT
for _ in $(seq 1 60); do
    if [ -f "$bundle" ] && curl -s -o /dev/null --cacert "$bundle" -I https://www.google.com/; then
        break
    fi
    kill -0 $pid 2>/dev/null || { cat "$here/insights-service.log"; exit 1; }
    sleep 1
done
set +e
SSL_CERT_FILE="$bundle" "$@"
status=$?
kill $pid 2>/dev/null
wait $pid 2>/dev/null
exit $status
