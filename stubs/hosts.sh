#!/usr/bin/env bash
# Points the names that the program resolves through DNS at this machine, where the stand-ins run
# (as root; adds only the lines that are missing from /etc/hosts).
for name in app-primary.service.example files.tracking.example; do
  grep -Eq "^127\.0\.0\.1[[:space:]].*\b${name//./\\.}\b" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
