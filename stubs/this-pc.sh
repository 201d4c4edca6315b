#!/usr/bin/env bash
# Stand-in for the Windows drive table: runs COMMAND in a private mount namespace where Mono
# sees FOLDER as the only fixed drive (and "/" as a RAM drive that nothing searches), so that
# EdicTimeline searches and watches FOLDER alone. Needs root (unshare, mount, chroot).
# Usage: stubs/this-pc.sh FOLDER COMMAND [ARGUMENT...]
set -euo pipefail
if [ "${1:-}" != "--inside" ]; then
  [ $# -ge 2 ] || { echo "usage: $0 FOLDER COMMAND [ARGUMENT...]" >&2; exit 2; }
  exec unshare -m "$0" --inside "$(realpath "$1")" "${@:2}"
fi
folder=$2; shift 2
mount --make-rprivate /
root=$(mktemp -d)
mount -t tmpfs tmpfs "$root"
for entry in /* /.[!.]*; do
  [ -e "$entry" ] || [ -L "$entry" ] || continue
  name=${entry#/}
  if [ -L "$entry" ]; then cp -P "$entry" "$root/$name"
  elif [ -d "$entry" ]; then
    case "$name" in proc|sys|dev) ;; *) mkdir -p "$root/$name"; mount --rbind "$entry" "$root/$name" ;; esac
  fi
done
for name in dev sys; do mkdir -p "$root/$name"; mount --rbind "/$name" "$root/$name"; done
mkdir -p "$root/.proc" "$root/proc"
mount -t proc proc "$root/.proc"
mount -t tmpfs tmpfs "$root/proc"
for entry in "$root"/.proc/*; do
  name=${entry##*/}
  case "$name" in mounts|self) ;; *) ln -s "/.proc/$name" "$root/proc/$name" ;; esac
done
mkdir "$root/proc/self"
for entry in "$root"/.proc/self/*; do
  name=${entry##*/}
  case "$name" in mounts|mountinfo) ;; *) ln -s "/.proc/self/$name" "$root/proc/self/$name" ;; esac
done
printf '/dev/root / tmpfs rw 0 0\n/dev/vda %s ext4 rw 0 0\n' "$folder" | tee "$root/proc/mounts" > "$root/proc/self/mounts"
printf '1 0 0:1 / / rw - tmpfs /dev/root rw\n2 1 254:0 / %s rw - ext4 /dev/vda rw\n' "$folder" > "$root/proc/self/mountinfo"
exec chroot "$root" sh -c 'cd "$0" && exec "$@"' "$PWD" "$@"
