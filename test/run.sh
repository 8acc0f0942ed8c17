#!/usr/bin/env bash
# Builds the updater into a temp app folder, runs it as users do, and checks what each run did.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
app=$work/app
dotnet build "$root/src/Dimmer Updater.csproj" -o "$app" >"$work/build.log" || { cat "$work/build.log"; exit 1; }

export HOME=$work/home MONO_REGISTRY_PATH=$work/registry
unset XDG_CONFIG_HOME
tmp="$HOME/.config/Sample Vendor/Dimmer/tmp"
passed=0
failed=0
check()
{
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
run()
{
    out=$(mono "$app/Dimmer Updater.exe" 2>&1)
}

# An update: the running player is stopped, todelete is applied, tmp's files are moved in.
mkdir -p "$app/sub" "$tmp"
echo old > "$app/sub/old.txt"
echo keep > "$work/outside.txt"
echo new > "$tmp/new.txt"
printf 'sub/old.txt\r\n../outside.txt\r\n' > "$tmp/todelete"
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
check "a new file lands in the app folder" test "$(cat "$app/new.txt")" = new
check "tmp is removed" test ! -e "$tmp"

echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
