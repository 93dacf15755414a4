#!/usr/bin/env bash
# Starts Chimera with the stand-ins of stubs/, as root, on the current display:
#
#   stubs/run.sh ["ff://<brand>,<code>?apn=…&user=…&pass=…"]
#
# It adds the /etc/hosts names when they are missing, builds what isn't built, starts the
# setup-service stand-in on 127.0.0.1 (port $CHIMERA_SERVICE_PORT, 8787 by default) with the
# link's code issued and the newest build served at /client/, points `url` in the built
# Chimera.exe.config at it, and starts a modem stand-in of the link's brand on /dev/ttyUSB0.
# Then it runs the program with the link (with no link: the setup window). When the program
# closes, it ends the stand-ins it started and removes the link it made.
# Logs and registrations go to stubs/logs/ ($CHIMERA_LOGS).
set -u
top=$(cd "$(dirname "$0")/.." && pwd)
link=${1:-}
port=${CHIMERA_SERVICE_PORT:-8787}
logs=${CHIMERA_LOGS:-$top/stubs/logs}
app=$top/src/bin/Debug/net48
service_exe=$top/stubs/SetupService/bin/Debug/net48/SetupService.exe
modem_exe=$top/stubs/ModemStandIn/bin/Debug/net48/ModemStandIn.exe
ptyfix=$top/stubs/bin/ptyfix.so
tty=/dev/ttyUSB0

bash "$top/stubs/hosts.sh"
for f in "$app/Chimera.exe" "$service_exe" "$modem_exe" "$ptyfix"; do
  [ -f "$f" ] || { dotnet build "$top/Chimera.slnx" || exit 1; break; }
done
mkdir -p "$logs"

rest=${link#*://}
brand=$(echo "${rest%%,*}" | tr '[:upper:]' '[:lower:]')
code=""
if [[ $rest == *,* ]]; then code=${rest#*,}; code=${code%%[/?]*}; fi

pids=()
made_link=""
finish() {
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null; done
  [ -n "$made_link" ] && [ -L "$made_link" ] && rm -f "$made_link"
}
trap finish EXIT

mono "$service_exe" "$port" "$logs/registrations.jsonl" --build "$app/Chimera.exe" $code >> "$logs/service.log" 2>&1 &
pids+=($!)
sed -i "s#<add key=\"url\" value=\"[^\"]*\"#<add key=\"url\" value=\"http://127.0.0.1:$port\"#" "$app/Chimera.exe.config"

# The identity of the modem stand-in; each brand answers with the parts it has.
identity="imei=359881030000017 esn=4661234567 sn=GX5300001234 iccid=89014103211118510720 imsi=310410111851072
phone=15555550123 apn=carrier.apn user=carrier pass=secret ip=10.20.30.40"
case "$brand" in
  airlink) identity+=" model=MP70 firmware=4.9.3" ;;
  atrack) identity+=" model=AX7 firmware=V1.5.2" ;;
  bluetree) identity+=" model=BT6600 firmware=2.1.4" ;;
  calamp) identity+=" model=LMU3030 firmware=8.3e" ;;
  genx) identity+=" model=GX530 firmware=2.4.17" ;;
  queclink) identity+=" model=GV500 firmware=GV500MAR02A04V11" ;;
  teltonika) identity+=" model=FMB920 firmware=03.27.07" ;;
  *) identity="" ;;
esac
if [ -n "$identity" ]; then
  rm -f "$logs/modem.log"
  socat pty,raw,echo=0,link=$tty EXEC:"mono $modem_exe $brand $logs/modem.log $(echo $identity)" &
  pids+=($!)
  made_link=$tty
  for _ in $(seq 100); do [ -f "$logs/modem.log" ] && break; sleep 0.1; done
fi

cd "$app" && LD_PRELOAD="$ptyfix" MONO_IOMAP=all mono Chimera.exe ${link:+"$link"}
