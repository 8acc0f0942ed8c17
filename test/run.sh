#!/usr/bin/env bash
# Builds the updater into a temp app folder, runs it as users do, and checks what each run did.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
app=$work/app
dotnet build "$root/src/Dimmer Updater.csproj" -o "$app" >"$work/build.log" || { cat "$work/build.log"; exit 1; }
mcs -out:"$app/Dimmer.exe" "$root/stubs/Dimmer.cs" || exit 1
version=$(sed -n 's/.*AssemblyInformationalVersion("\(.*\)").*/\1/p' "$root/stubs/Dimmer.cs")

export HOME=$work/home MONO_REGISTRY_PATH=$work/registry
unset XDG_CONFIG_HOME
tmp="$HOME/.config/Sample Vendor/Dimmer/tmp"
key="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/uninstall/{0d3f983f-a857-462a-82a3-01830d70c37f}_is1"
passed=0
failed=0
check()
{
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
run()
{
    out=$(PATH="$root/stubs:$PATH" mono "$app/Dimmer Updater.exe" 2>&1)
    status=$?
}
value()
{
    tr -d '\n' < "$key/values.xml" | sed -n "s/.*name=\"$1\"[^>]*>\([^<]*\)<.*/\1/p"
}

# An update: the running player is stopped, todelete is applied, tmp's files are moved in,
# the uninstall key is written, the icon cache is refreshed and the player is started.
mkdir -p "$app/sub" "$tmp/plugins" "$key"
cp "$app/Dimmer.exe" "$tmp/Dimmer.exe"
echo old > "$app/sub/old.txt"
echo old > "$app/new.txt"
echo keep > "$work/outside.txt"
echo new > "$tmp/new.txt"
echo dll > "$tmp/plugins/new.dll"
printf 'Dimmer.exe\r\nsub/old.txt\r\n../outside.txt\r\ngone/old.txt\r\n' > "$tmp/todelete"
cp /bin/sleep "$work/Dimmer"
{
    "$work/Dimmer" 60 &
    player=$!
    sleep 0.5
    run
    kill $player
    wait $player
} 2>/dev/null
check "the running Dimmer is killed" test $? -eq 137
check "a listed file is deleted with its emptied folder" test ! -e "$app/sub"
check "a listed file outside the app folder stays" test -f "$work/outside.txt"
check "a new file replaces the app folder's copy" test "$(cat "$app/new.txt")" = new
check "a new file in a subfolder lands in the app folder" test -f "$app/plugins/new.dll"
check "a new file in a subfolder stays off the filesystem root" test ! -e /plugins/new.dll
check "tmp is removed" test ! -e "$tmp"
check "DisplayVersion is the player's version" test "$(value DisplayVersion)" = "$version"
check "InstallDate is today" test "$(value InstallDate)" = "$(date +%Y%m%d)"
check "EstimatedSize is the app folder's KB" test "$(value EstimatedSize)" = $(( ($(find "$app" -type f -printf '%s+') 0) / 1024 ))
check "the icon cache is refreshed" grep -qx "ie4uinit -show: icon cache refreshed" <<< "$out"
check "the player is started" grep -qx "Dimmer $version started" <<< "$out"
check "an applied update exits 0" test $status -eq 0

# No update: the app folder stays as it was and only the player is started.
before=$(ls -lR "$app")
run
check "no update leaves the app folder as it was" test "$before" = "$(ls -lR "$app")"
check "no update starts the player" grep -qx "Dimmer $version started" <<< "$out"
check "no update refreshes no icon cache" test -z "$(grep ie4uinit <<< "$out")"

# An update with no uninstall key: the update is applied and no key is made.
rm -r "$MONO_REGISTRY_PATH"
mkdir -p "$tmp"
echo next > "$tmp/next.txt"
run
check "an update with no key is applied" test -f "$app/next.txt"
check "an update with no key makes no key" test ! -e "$key"

# An update that can't be moved in: the failure is reported and the player is still started.
echo file > "$app/data"
mkdir -p "$tmp/data"
echo x > "$tmp/data/x.txt"
run
check "a failed update exits 1" test $status -eq 1
check "a failed update still starts the player" grep -qx "Dimmer $version started" <<< "$out"

echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
