#!/usr/bin/env bash
# Install derives the API address http://<machine name up to its first '-'>-01:9090. This points
# that name at this machine, where the stand-in listens, when it does not resolve yet.
name="$(hostname | cut -d- -f1)-01"
getent hosts "$name" >/dev/null || echo "127.0.0.1 $name" >> /etc/hosts
