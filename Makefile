# Builds with Mono's mcs, under build/: the launcher Orbita.exe, app.zip with the ten files the
# programs list, and the installer OrbitaSetup.exe with app.zip embedded. Off Windows the stand-ins
# in stubs/ are compiled in: WScript.Shell into both programs, and node.exe in place of Node's own.
MCS = mcs -target:winexe -r:System.Windows.Forms -r:System.Drawing -r:Microsoft.CSharp -r:System.Core
APP = index.html style.css app.js hills.svg models.mjs server.mjs LEEME.md
NODE_LICENSE = $(firstword $(wildcard /usr/share/doc/nodejs/LICENSE /usr/share/doc/nodejs/copyright))
ifeq ($(OS),Windows_NT)
NODE_EXE ?= $(shell where node)
else
STUBS = stubs/Shell.cs
NODE_EXE = build/node-stub.exe
endif

all: build/OrbitaSetup.exe

build/Orbita.exe: 001_part/src/Orbita.cs $(STUBS)
	mkdir -p build
	$(MCS) -out:$@ $^

build/node-stub.exe: stubs/node.cs
	mkdir -p build
	mcs -out:$@ $<

build/app.zip: build/Orbita.exe $(NODE_EXE) $(addprefix 001_part/app/,$(APP))
	rm -rf build/app $@
	mkdir -p build/app
	cp build/Orbita.exe $(addprefix 001_part/app/,$(APP)) build/app/
	cp "$(NODE_EXE)" build/app/node.exe
	cp $(NODE_LICENSE) build/app/NODE-LICENSE.txt
	cd build/app && zip -q -X ../app.zip Orbita.exe node.exe NODE-LICENSE.txt $(APP)

build/OrbitaSetup.exe: 002_part/src/Orbita.cs $(STUBS) build/app.zip
	$(MCS) -r:System.IO.Compression -resource:build/app.zip,app.zip -out:$@ 002_part/src/Orbita.cs $(STUBS)

test: all
	xvfb-run -a -s '-screen 0 1280x1024x24 -noreset' node --test --test-concurrency=1 --test-timeout=60000 test/

clean:
	rm -rf build

.PHONY: all test clean
