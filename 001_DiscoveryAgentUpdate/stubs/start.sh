#!/usr/bin/env bash
# Stand-in for the machine the service is installed on: lays out the agent (AGENT_VERSION), its
# Stopped service and the update server (SETUP_VERSION), then runs the service until Ctrl+C.
# Arguments KEY=VALUE set that appSetting, e.g. MonitorIntervalMinutes=1.
set -euo pipefail
part="$(cd "$(dirname "$0")/.." && pwd)"
bin="$part/bin/Debug/net48"
stubs="$part/bin/stubs"
agent_version="${AGENT_VERSION:-1.2.6.0}"
setup_version="${SETUP_VERSION:-1.3.0.0}"

dotnet build "$part/DiscoveryAgentUpdate.csproj" -v q --nologo -clp:NoSummary
dotnet build "$part/stubs/UpdateServer/UpdateServer.csproj" -v q --nologo -clp:NoSummary
bash "$part/stubs/signing.sh" "$stubs" "$agent_version" "$setup_version"

mkdir -p "$part/bin/Debug/browser_agent"
cp "$stubs/BrowserAgent-$agent_version.exe" "$part/bin/Debug/browser_agent/BrowserAgent.exe"
cat > "$part/bin/Debug/browser_agent/BrowserAgent.exe.Config" <<'CONFIG'
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="CompanyId" value="company-42" />
  </appSettings>
</configuration>
CONFIG

export SERVICES_DIR="$part/bin/services"
mkdir -p "$SERVICES_DIR"
echo Stopped > "$SERVICES_DIR/DiscoveryAgent"
export PATH="$part/stubs:$PATH"

cp "$part/App.config" "$bin/DiscoveryAgentUpdate.exe.config"
for setting in "$@"; do
  sed -i "s|key=\"${setting%%=*}\" value=\"[^\"]*\"|key=\"${setting%%=*}\" value=\"${setting#*=}\"|" "$bin/DiscoveryAgentUpdate.exe.config"
done

mono "$part/stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe" 5080 "$stubs/BrowserAgent-$setup_version-signed.exe" &
trap 'kill $!' EXIT
cd "$bin"
mono DiscoveryAgentUpdate.exe
