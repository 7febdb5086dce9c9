# Builds the library and runs its tests under Mono (see README.md).

STUBS = stubs/bin/libkernel32.so stubs/bin/libptyserial.so
SHIM = $(CURDIR)/stubs/bin/libptyserial.so

.PHONY: build test example

build:
	dotnet build src

stubs/bin/lib%.so: stubs/%.c
	mkdir -p stubs/bin
	gcc -shared -fPIC -O2 -Wall -o $@ $< -ldl

test: $(STUBS)
	dotnet build example
	dotnet build tests/Pelrevan.Tests
	LD_PRELOAD=$(SHIM) dotnet test --no-build tests/Pelrevan.Tests

# Starts the example against the controller stand-in linked at COM7 in example/run, found
# through the WMI stand-in's example/wmi; ends the stand-in after. Example: make example ARGS='1VA12.5 1VA?'
RUN = example/run

example: $(STUBS)
	dotnet build example
	mkdir -p $(RUN) && rm -f $(RUN)/COM7
	python3 stubs/device.py $(RUN)/COM7 > /dev/null & trap 'kill $$!' EXIT; \
	while [ ! -e $(RUN)/COM7 ]; do sleep 0.1; done; \
	cd $(RUN) && WMI_DATA=$(CURDIR)/example/wmi LD_PRELOAD=$(SHIM) mono $(CURDIR)/example/bin/Debug/net48/Example.exe $(ARGS)
