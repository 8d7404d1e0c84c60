"""Runs the built wizard with mono the way ./start.sh does, each test on a machine of its own:
a QuantSystem stand-in and Mono's registry in the test's temporary folder."""
import json
import os
import subprocess
from pathlib import Path

import pytest

HERE = Path(__file__).resolve().parent.parent
EXE = HERE / "bin" / "Debug" / "net48" / "NodeSetup.exe"


class Machine:
    def __init__(self, folder):
        self.folder = folder
        self.env = dict(os.environ, MONO_IOMAP="all", MONO_REGISTRY_PATH=str(folder / "registry"))
        self.quantsystem = folder / "QuantSystem"
        self.identity = self.quantsystem / "remote_connect" / "node.json"

    def install_quantsystem(self):
        subprocess.run(["bash", str(HERE / "stubs" / "quantsystem.sh"), str(self.quantsystem)], env=self.env, check=True)

    def save_identity(self, **identity):
        self.identity.parent.mkdir(parents=True, exist_ok=True)
        self.identity.write_text(json.dumps(identity), encoding="utf-8")

    def verify(self):
        out = self.folder / "out"
        subprocess.run(["mono", str(EXE), "--verify-existing", str(out)], env=self.env, check=True, timeout=120)
        assert (self.folder / "out.png").exists()
        return json.loads((self.folder / "out.json").read_text(encoding="utf-8"))


@pytest.fixture
def machine(tmp_path):
    return Machine(tmp_path)
