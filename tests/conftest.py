"""Runs the built wizard with mono the way ./start.sh does, each test on a machine of its own:
a QuantSystem stand-in and Mono's registry in the test's temporary folder."""
import json
import os
import socket
import subprocess
import sys
import time
from pathlib import Path

import pytest

HERE = Path(__file__).resolve().parent.parent
EXE = HERE / "bin" / "Debug" / "net48" / "NodeSetup.exe"


def xdotool(*args):
    return subprocess.run(["xdotool", *map(str, args)], capture_output=True, text=True).stdout.split()


def until(check, seconds=60):
    # The machines are noisy: poll for the result rather than sleep a fixed time.
    end = time.monotonic() + seconds
    while time.monotonic() < end:
        result = check()
        if result:
            return result
        time.sleep(0.2)
    pytest.fail("timed out waiting for " + check.__name__)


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

    def start(self, relay_url):
        self.process = subprocess.Popen(["mono", str(EXE)], env=dict(self.env, RELAY_URL=relay_url))
        self.window = until(lambda: xdotool("search", "--onlyvisible", "--name", r"1\.2\.0"))[0]

    def click(self, x, y):
        xdotool("mousemove", "--window", self.window, x, y, "click", 1)

    def fill(self, node, code, user):
        # Tab, not a click, moves on: a click right after typing leaves the focus where it was.
        self.click(400, 218)
        xdotool("type", node)
        for value in code, user:
            xdotool("key", "Tab")
            xdotool("type", value)

    def confirm_install(self):
        # Install stays off until the inspect pass ends, so click until the confirm dialog opens.
        until(lambda: self.click(300, 436) or xdotool("search", "--name", "^OK$"))
        xdotool("key", "Return")

    def close(self):
        # Closing is refused while a step runs: dismiss that message and try again.
        def closed():
            if xdotool("search", "--name", "^OK$"):
                xdotool("key", "Return")
            else:
                self.click(697, 654)
            return self.process.poll() is not None
        until(closed)

    def verify(self):
        out = self.folder / "out"
        subprocess.run(["mono", str(EXE), "--verify-existing", str(out)], env=self.env, check=True, timeout=120)
        assert (self.folder / "out.png").exists()
        return json.loads((self.folder / "out.json").read_text(encoding="utf-8"))


@pytest.fixture
def machine(tmp_path):
    machine = Machine(tmp_path)
    yield machine
    if hasattr(machine, "process"):
        machine.process.kill()


@pytest.fixture
def relay():
    """The relay stand-in on a free port, holding the one-time code 123456 for node-1."""
    with socket.socket() as probe:
        probe.bind(("127.0.0.1", 0))
        port = probe.getsockname()[1]
    process = subprocess.Popen([sys.executable, str(HERE / "stubs" / "relay.py"), str(port), "node-1:123456"])

    def listening():
        try:
            socket.create_connection(("127.0.0.1", port), 1).close()
            return True
        except OSError:
            return False
    until(listening)
    yield "http://127.0.0.1:%d" % port
    process.kill()
