# `make test` builds the library and runs every test; `make example` runs the example.
test:
	dotnet test tests/IosDeviceKit.Tests

example:
	dotnet run --project example -- stubs/build

.PHONY: test example
