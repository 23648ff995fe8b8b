#!/bin/sh
# Stand-in for a Windows reboot: carries out the deletes that MoveFileEx recorded for it
# (libmovefileex.so) in $STUB_DIR/pending-deletes. Stop the agent before, start it after.
list="${STUB_DIR:-.}/pending-deletes"
[ -f "$list" ] || exit 0
tr '\\' '/' < "$list" | while IFS= read -r file; do rm -f "$file"; done
rm -f "$list"
