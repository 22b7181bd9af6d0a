#!/usr/bin/env bash
# Builds the whole solution and runs every test project.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build FentaTia.sln
dotnet test FentaTia.sln --no-build
