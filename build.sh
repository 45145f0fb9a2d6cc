#!/usr/bin/env bash
# Installa cio che manca, compila CalviDex e ne esegue i test (o l'esempio) in una Mono a 32 bit
# sotto Xvfb. Uso: ./build.sh [build|test|example]
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
RT=$ROOT/.runtime
if [ "$(uname -m)" = aarch64 ]; then
  A=armhf; CC=arm-linux-gnueabihf-gcc; CCPKG=gcc-arm-linux-gnueabihf
else
  A=i386; CC=i686-linux-gnu-gcc; CCPKG=gcc-i686-linux-gnu
fi
LIBS32="libc6 libcairo2 libexif12 libfontconfig1 libgcc-s1 libgif7 libglib2.0-0 libgssapi-krb5-2
  libharfbuzz0b libjpeg62-turbo libpango-1.0-0 libpangocairo-1.0-0 libpng16-16 libtiff6 libx11-6 zlib1g"

install() {
  local pk=(mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth)
  if ! dpkg -s "${pk[@]}" >/dev/null 2>&1; then
    apt-get update && apt-get install -y "${pk[@]}"
  fi
  local pk32=($CCPKG libc6-dev-$A-cross $(for l in $LIBS32; do echo "$l:$A"; done))
  if ! dpkg -s "${pk32[@]}" >/dev/null 2>&1; then
    dpkg --add-architecture $A && apt-get update
    apt-get install -y --no-install-recommends "${pk32[@]}"
  fi
  # la Mono a 32 bit non si installa accanto a quella a 64 bit: si scompatta in .runtime
  if [ ! -x "$RT/root/usr/bin/mono-sgen" ]; then
    rm -rf "$RT" && mkdir -p "$RT"
    (cd "$RT" && apt-get download mono-runtime-sgen:$A mono-runtime-common:$A libgdiplus:$A \
      && for f in *.deb; do dpkg-deb -x "$f" root; done)
    sed "s#\$mono_libdir#$RT/root/usr/lib#g" "$RT/root/etc/mono/config" > "$RT/mono.config"
  fi
}

build() {
  dotnet build CalviDex.sln -c Release -nologo -v q
  # libuser32.so accanto a CalviDex.dll, dove Mono la cerca per "user32.dll"; la callback nativa dell'host
  for d in tests/*/bin/Release/net48 examples/*/bin/Release/net48; do
    if [ -f "$d/CalviDex.dll" ]; then
      $CC -shared -fPIC -o "$d/libuser32.so" stubs/user32/user32.c -ldl
      $CC -shared -fPIC -o "$d/libhostcallback.so" examples/Host/hostcallback.c
    fi
  done
}

run32() {
  MONO_CONFIG=$RT/mono.config LD_LIBRARY_PATH=$RT/root/usr/lib MONO_IOMAP=all \
    xvfb-run -a "$RT/root/usr/bin/mono-sgen" "$@"
}

install
build
case "${1:-build}" in
  test)
    cd tests/CalviDex.Tests/bin/Release/net48
    run32 "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
      CalviDex.Tests.dll -noappdomain -parallel none ;;
  example)
    cd examples/Host/bin/Release/net48 && run32 Host.exe ;;
esac
