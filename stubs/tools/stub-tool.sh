# shellcheck shell=bash
# Shared part of the stand-ins in bin/ (helm, kubectl, docker, wg-quick, wg), which stand in for those
# outside programs where they can't be had; tests and tries put stubs/tools/bin first on PATH.
# Each call is appended to $STUB_TOOLS_LOG (default /tmp/stub-tools.log) as "<tool> <arguments>".
# State lives in $STUB_TOOLS_STATE (default /tmp/stub-tools-state).
# STUB_TOOLS_FAIL: comma-separated command prefixes, e.g. "helm upgrade,docker run"; a call whose
# command line starts with one of them (whole words) fails with exit 1 and a message on stderr.
tool=$(basename "$0")
STUB_TOOLS_LOG=${STUB_TOOLS_LOG:-/tmp/stub-tools.log}
STUB_TOOLS_STATE=${STUB_TOOLS_STATE:-/tmp/stub-tools-state}
mkdir -p "$STUB_TOOLS_STATE"
printf '%s %s\n' "$tool" "$*" >>"$STUB_TOOLS_LOG"

die() {
  printf '%s\n' "$*" >&2
  exit 1
}

IFS=, read -ra stub_fails <<<"${STUB_TOOLS_FAIL:-}"
for stub_fail in "${stub_fails[@]}"; do
  stub_fail=${stub_fail#"${stub_fail%%[![:space:]]*}"}
  stub_fail=${stub_fail%"${stub_fail##*[![:space:]]}"}
  if [[ -n $stub_fail && "$tool $* " == "$stub_fail "* ]]; then
    die "Error: $tool failed (STUB_TOOLS_FAIL=\"$stub_fail\")"
  fi
done
