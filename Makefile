# Builds the service bin/PrintServer.exe and, beside it, the print engine stand-in bin/IPDSDLL.dll.
all: bin/PrintServer.exe bin/IPDSDLL.dll

bin/PrintServer.exe: src/*.cs
	mkdir -p bin
	mcs -out:$@ -r:System.ServiceProcess -r:System.Configuration.Install src/*.cs

bin/IPDSDLL.dll: stubs/IPDSDLL.c
	mkdir -p bin
	cc -shared -fPIC -o $@ $< -lpthread

test: all
	bash tests/run.sh

.PHONY: all test
