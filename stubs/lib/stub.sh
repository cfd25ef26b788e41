# Shared start of the stand-ins in stubs/bin (sourced, not run). Records the call (program,
# arguments, standard input) in $PELMEFEN_STUB_LOG/calls.log and fails on demand: if
# $PELMEFEN_STUB_LOG/<program>.fail exists, its text goes to stderr and the program exits 1.
# Sets STUB_LOG (the log and state folder) and STUB_INPUT (standard input, if any).
STUB_NAME=$(basename "$0")
STUB_LOG=${PELMEFEN_STUB_LOG:-$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)/log}
mkdir -p "$STUB_LOG"
STUB_INPUT=""
[ -t 0 ] || STUB_INPUT=$(cat)
{
    printf '%s' "$STUB_NAME"; [ $# -eq 0 ] || printf ' %q' "$@"; printf '\n'
    [ -z "$STUB_INPUT" ] || printf '%s\n' "$STUB_INPUT" | sed 's/^/  < /'
} >> "$STUB_LOG/calls.log"
if [ -f "$STUB_LOG/$STUB_NAME.fail" ]; then cat "$STUB_LOG/$STUB_NAME.fail" >&2; exit 1; fi
