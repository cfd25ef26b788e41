#!/usr/bin/env bash
# Starts the panel live on this machine, with stand-ins for what a Linux hosting server has:
# the programs in stubs/bin (first on PATH), the DNS-over-HTTPS stand-in (stubs/DnsServer) and
# the licence-server stand-in (stubs/LicenseServer). The folders its settings name (site, BIND,
# certificate and mail files, the SQLite database) are under .live/ in the checkout (App_Data and
# the seeded profiles' folders are not; see the README); the stand-ins' call log is
# .live/log/calls.log. named-checkzone and named-checkconf need Debian's bind9-utils.
#   stubs/start-live.sh            panel on http://127.0.0.1:5080 (PELMEFEN_PORT to change)
# The setup token for the first administrator is printed at start (Authentication__SetupToken
# to choose it). Ctrl-C stops the panel and both stand-in servers.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
live=$repo/.live
port=${PELMEFEN_PORT:-5080} dns_port=${PELMEFEN_DNS_PORT:-5053} licence_port=${PELMEFEN_LICENCE_PORT:-5190}

mkdir -p "$live"/{www,nginx,apache,bind/zones,letsencrypt/live,mail/config,vmail,certificates,repair-backups,run/php,log,dns}
[ -f "$live/dns/records" ] || printf '# <name> <TYPE> <ttl> <data>, read by stubs/DnsServer, dig and nsupdate\n' > "$live/dns/records"
[ -f "$live/bind/pelmefen.key" ] || printf 'key "pelmefen" {\n\talgorithm hmac-sha256;\n\tsecret "%s";\n};\n' "$(openssl rand -base64 32)" > "$live/bind/pelmefen.key"
[ -f "$live/setup-token" ] || openssl rand -hex 16 > "$live/setup-token"

export PATH=$repo/stubs/bin:$PATH
export PELMEFEN_STUB_LOG=$live/log PELMEFEN_DNS_RECORDS=$live/dns/records
export ConnectionStrings__DefaultConnection="Data Source=$live/pelmefen.db"
export Authentication__SetupToken=${Authentication__SetupToken:-$(cat "$live/setup-token")}
export HostingAgent__Provider=Linux HostingAgent__Mode=Live HostingAgent__EnableCommandExecution=true
export HostingAgent__LinuxRoot=$live/www
export HostingAgent__NginxConfigRoot=$live/nginx
export HostingAgent__ApacheConfigRoot=$live/apache
export HostingAgent__DnsZoneRoot=$live/bind/zones
export HostingAgent__DnsZoneInclude=$live/bind/pelmefen-zones.conf
export HostingAgent__DnsKeyFile=$live/bind/pelmefen.key
export HostingAgent__DnsServer=127.0.0.1
export HostingAgent__DnsNameserverAddress=127.0.0.1
export HostingAgent__LetsEncryptRoot=$live/letsencrypt/live
export HostingAgent__MailConfigRoot=$live/mail/config
export HostingAgent__MailRoot=$live/vmail
export HostingAgent__CertificateRoot=$live/certificates
export HostingAgent__RepairBackupRoot=$live/repair-backups
export HostingAgent__PhpFpmSocket=$live/run/php/php-fpm.sock
export HostingAgent__GoogleDnsResolver=http://127.0.0.1:$dns_port/resolve
export HostingAgent__CloudflareDnsResolver=http://127.0.0.1:$dns_port/dns-query
export Licensing__ServerUrl=http://127.0.0.1:$licence_port/ Licensing__PortalUrl=http://127.0.0.1:$licence_port/
export HostingAgent__AcmeEmail=${HostingAgent__AcmeEmail:-hostmaster@example.com}

pids=()
# Each server runs in its own process group (setsid), so stopping one stops `dotnet run` and the
# program it started.
trap 'for p in "${pids[@]}"; do kill -- "-$p" 2>/dev/null || true; done' EXIT
trap 'exit 130' INT TERM

setsid dotnet run --project "$repo/stubs/DnsServer" --no-launch-profile -- --urls "http://127.0.0.1:$dns_port" --records "$PELMEFEN_DNS_RECORDS" &
pids+=($!)
setsid dotnet run --project "$repo/stubs/LicenseServer" --no-launch-profile -- --urls "http://127.0.0.1:$licence_port" &
pids+=($!)

echo "Setup token: $Authentication__SetupToken"
setsid dotnet run --project "$repo/src/PelmeFen/PelmeFen.csproj" --no-launch-profile -- --urls "http://127.0.0.1:$port" &
pids+=($!)
wait "${pids[-1]}"
