#!/bin/sh
# Browser of the tests: xdg-open hands it each URL; it writes the URL into $BROWSER_LOG.
echo "$1" >> "$BROWSER_LOG"
