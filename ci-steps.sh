# The game's own check modes under the host (issue 11), for .ci/run after the build.
# Each must exit 0; the timeout (exit 124) catches a check that hangs, as RankedClientCheck
# does when one of its assertions throws.
checks="$(mktemp -d)"
player=(dotnet run --no-build --project stubs/Player -- -batchmode)
timeout 120 "${player[@]}" -persistentDataPath "$checks/accounts" -checkAccounts
timeout 240 "${player[@]}" -persistentDataPath "$checks/ranked" -rankedClientCheck
timeout 300 "${player[@]}" -persistentDataPath "$checks/arena" -scene Arena -valrerexCheck "$checks/arena-shots"
rm -rf "$checks"
