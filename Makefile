# `make test` builds the stand-ins in stubs/ and runs every test; `make example` runs the example
# on the stand-ins and the devices of stubs/build/devices.plist.
test:
	$(MAKE) -C stubs
	dotnet test tests/IosDeviceKit.Tests

example:
	$(MAKE) -C stubs
	dotnet run --project example -- stubs/build

.PHONY: test example
