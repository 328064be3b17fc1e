#!/usr/bin/env bash
# Writes the sample site for both games (text only; needs sha256sum and zstd). It starts on
# build 1; switching shplong release to build 2 (with a zstd delta from build 1) is
#   cp <outDir>/shplong/release/linux/manifest-2.json <outDir>/shplong/release/linux/manifest.json
set -euo pipefail
out=${1:?usage: make-sample-site.sh <outDir>}

game() { # <file> <name> <version>: the sample game program
  mkdir -p "$(dirname "$1")/data"
  cat > "$1" <<SH
#!/bin/sh
echo "$2 $3 starting"
echo "launch flags: \$*"
code=0 nap=0
while [ \$# -gt 0 ]; do
  case "\$1" in --exit) code=\${2:-0}; shift ;; --sleep) nap=\${2:-0}; shift ;; esac
  [ \$# -gt 0 ] && shift
done
echo "loading data"
echo "WARNING: shader cache is cold, the first frames may stutter"
echo "ERROR: could not reach the leaderboard, playing offline"
echo "ERROR: could not reach the leaderboard, playing offline"
echo "no audio device, continuing without sound" >&2
sleep "\$nap"
exit "\$code"
SH
}

entry() { # <dir> <path>: {"path","size","sha256"}
  printf '{"path":"%s","size":%s,"sha256":"%s"}' "$2" "$(stat -c%s "$1/$2")" "$(sha256sum "$1/$2" | cut -d' ' -f1)"
}

manifest() { # <channelDir> <channel> <version> <changelogUrl> <deltas> <files...>
  local dir=$1 ch=$2 v=$3 log=$4 deltas=$5 files="" f; shift 5
  for f in "$@"; do files+="${files:+,}$(entry "$dir/files/$v" "$f")"; done
  printf '{"channel":"%s","os":"linux","latest":"%s","files":[%s],"deltas":[%s],"fullPath":"files/%s","deltaPath":"deltas/%s","changelogUrl":"%s"}\n' \
    "$ch" "$v" "$files" "$deltas" "$v" "$v" "$log"
}

rel=$out/shplong/release/linux; old=$rel/files/0.9.0 new=$rel/files/1.0.0
game "$old/shplong.x86_64" Shplong 0.9.0
game "$new/shplong.x86_64" Shplong 1.0.0
seq -f 'tile %05g: sand water reef kelp gull' 3000 > "$old/data/world.dat"
# Build 2 changes a few lines, so the patch stays small.
{ sed -e '1200s/.*/tile 01200: lighthouse/' -e '2400s/.*/tile 02400: wreck/' "$old/data/world.dat"
  echo 'tile 03001: harbour'; } > "$new/data/world.dat"
mkdir -p "$rel/deltas/1.0.0"
zstd -q -f --long=31 --patch-from="$old/data/world.dat" "$new/data/world.dat" -o "$rel/deltas/1.0.0/world.dat.zst"
d=$(entry "$rel/deltas/1.0.0" world.dat.zst)
d='{"from":"0.9.0","path":"data/world.dat","patch"'${d#'{"path"'}
manifest "$rel" release 0.9.0 shplong/changelog.json "" shplong.x86_64 data/world.dat > "$rel/manifest-1.json"
manifest "$rel" release 1.0.0 shplong/changelog.json "$d" shplong.x86_64 data/world.dat > "$rel/manifest-2.json"
cp "$rel/manifest-1.json" "$rel/manifest.json"

beta=$out/shplong/beta/linux v=1.1.0-beta.1
game "$beta/files/$v/shplong.x86_64" Shplong $v
sed '100s/.*/tile 00100: lagoon/' "$new/data/world.dat" > "$beta/files/$v/data/world.dat"
manifest "$beta" beta $v shplong/changelog.json "" shplong.x86_64 data/world.dat > "$beta/manifest.json"

cat > "$out/shplong/changelog.json" <<'JSON'
{"releases":[
 {"date":"2026-08-15","version":"1.0.0","summary":"The **first full release**.",
  "new":["A **lighthouse**","A harbour, see [the notes](https://example.com/harbour)"],
  "fixes":["Saves keep the **last tile**","The gull flies forwards ([#12](https://example.com/bugs/12))"]},
 {"date":"2026-07-01","version":"0.9.0","summary":"Early access, see [the guide](https://example.com/guide).",
  "new":["The **long sea**, 3000 tiles of it"],"fixes":["Kelp no longer hides the **map**"]}
]}
JSON

tide=$out/tidepool/release/linux v=2026-11-02_7f3a9c
game "$tide/files/$v/Tidepool.x86_64" Tidepool $v
seq -f 'pool %g: shell crab anemone' 200 > "$tide/files/$v/data/pools.txt"
manifest "$tide" release $v "" "" Tidepool.x86_64 data/pools.txt > "$tide/manifest.json"
