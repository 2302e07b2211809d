# Builds the stand-ins of stubs/ and the solution; `make test` runs the tests against the MongoDB
# stand-in, `make console` starts the agent in the console.
export LD_LIBRARY_PATH := $(CURDIR)/stubs/winapi:$(LD_LIBRARY_PATH)
export WINAPI_STANDIN_USER ?= agent
export WINAPI_STANDIN_PASSWORD ?= agent-password

stubs:
	$(MAKE) -C stubs/winapi
	npm ci --prefix stubs/mongod --no-audit --no-fund

test: stubs
	node stubs/mongod/server.js & mongod=$$!; dotnet test Backend.slnx; status=$$?; kill $$mongod; exit $$status

console: stubs
	dotnet build WelmeTec/WelmeTec.csproj
	node stubs/mongod/server.js & cd WelmeTec/bin/Debug/net48 && mono WelmeTec.exe -console

.PHONY: stubs test console
