# Builds the library and runs its tests under Mono (see README.md).

STUBS = stubs/bin/libkernel32.so stubs/bin/libptyserial.so
SHIM = $(CURDIR)/stubs/bin/libptyserial.so

.PHONY: build test

build:
	dotnet build src

stubs/bin/lib%.so: stubs/%.c
	mkdir -p stubs/bin
	gcc -shared -fPIC -O2 -Wall -o $@ $< -ldl

test: $(STUBS)
	dotnet build tests/Pelrevan.Tests
	LD_PRELOAD=$(SHIM) dotnet test --no-build tests/Pelrevan.Tests
