# Build, test and run XBitmap under Mono (see README.md).
NUGET = $(shell dotnet nuget locals global-packages -l | sed "s/^global-packages: //")
XUNIT = $(NUGET)xunit.runner.console/2.9.3/tools/net472/xunit.console.exe

test:
	dotnet build tests/XBitmap.Tests.csproj
	mono $(XUNIT) tests/bin/Debug/net48/XBitmap.Tests.dll -noshadow

.PHONY: test
