# Builds the library and runs its tests under Mono (see README.md).

.PHONY: build test

build:
	dotnet build src

test:
	dotnet test tests/Pelrevan.Tests
