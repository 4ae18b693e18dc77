# Build, test and run XBitmap under Mono (see README.md).
NUGET = $(shell dotnet nuget locals global-packages -l | sed "s/^global-packages: //")
XUNIT = $(NUGET)xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
CVINT = stubs/cvint/libcvint.so
TESTS = tests/bin/Debug/net48
EXAMPLE = examples/XBitmapExample/bin/Debug/net48

test: $(CVINT)
	dotnet build tests/XBitmap.Tests.csproj
	dotnet build examples/XBitmapExample/XBitmapExample.csproj
	cp $(CVINT) $(TESTS)/
	cp $(CVINT) $(EXAMPLE)/
	mono $(XUNIT) $(TESTS)/XBitmap.Tests.dll -noshadow

# The stand-in for cvint.dll; Mono loads it as libcvint.so beside the calling assembly.
$(CVINT): stubs/cvint/cvint.cpp
	g++ -O2 -shared -fPIC -I/usr/include/opencv4 $< -o $@ -lopencv_imgcodecs -lopencv_imgproc -lopencv_core

.PHONY: test
