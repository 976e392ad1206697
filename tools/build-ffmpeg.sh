#!/usr/bin/env bash
# Compila le librerie condivise di FFmpeg 9.0.2 dal sorgente di Debian e le mette in native/,
# da dove il csproj le copia accanto al programma (LibrariesPath = AppContext.BaseDirectory).
set -euo pipefail
cd "$(dirname "$0")/.."
out=$PWD/native
[ "$(ls "$out"/lib*.so.* 2>/dev/null | wc -l)" = 6 ] && exit 0

# Il mirror Debian è quello già indicato dalle sorgenti apt della macchina.
mirror=$(awk '/^URIs:/ { print $2; exit }' /etc/apt/sources.list.d/debian.sources)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
curl -fsSL "$mirror/pool/main/f/ffmpeg/ffmpeg_9.0.2.orig.tar.xz" -o "$work/ffmpeg.tar.xz"
echo "8c3850283eb25fa026482078a04051e0be17347b09ef81a0849bec15a96e002e  $work/ffmpeg.tar.xz" | sha256sum -c -
tar -xJf "$work/ffmpeg.tar.xz" -C "$work"
cd "$work"/ffmpeg-*/
./configure --prefix="$work/prefix" --enable-shared --disable-static --disable-programs --disable-doc \
  --disable-avdevice --disable-network --disable-autodetect --disable-x86asm --disable-everything \
  --enable-protocol=file --enable-demuxers --enable-parsers \
  --enable-decoder='aac*,ac3*,alac,ape,dca,eac3*,flac,mp1*,mp2*,mp3*,opus,pcm_*,tta,vorbis,wavpack,wma*,truehd,mlp' \
  --enable-filter=abuffer,abuffersink,buffersink,pan,showspectrumpic,scale,format,aformat,aresample
make -j"$(nproc)"
make install
mkdir -p "$out"
# Solo i file reali lib<nome>.so.<major>, non i collegamenti.
for lib in "$work"/prefix/lib/lib*.so; do cp -L "$(ls "$lib".* | grep -E '\.so\.[0-9]+$')" "$out/"; done
