"""Connector script bundled with the setup wizard. It runs with QuantSystem's own Python and
prints one JSON object a line, which the wizard reads."""
import json
import os
import sys

# QuantSystem's folder is the one whose .venv runs this script.
SOURCE = os.path.dirname(sys.prefix)
ROOT = os.path.join(SOURCE, "remote_connect")
IDENTITY = os.path.join(ROOT, "node.json")


def say(**line):
    print(json.dumps(line, ensure_ascii=False), flush=True)


def saved_identity():
    if not os.path.exists(IDENTITY):
        return None
    with open(IDENTITY, encoding="utf-8") as f:
        return json.load(f)


def inspect():
    say(step="正在检查交易服务：" + SOURCE)
    identity = saved_identity()
    say(step="已找到本机保存的接入身份。" if identity else "本机尚未绑定服务端。")
    say(info={"source": SOURCE, "root": ROOT,
              "existing_node": identity["node_id"] if identity else None,
              "resume": bool(identity) and identity.get("installed") is not True})


if __name__ == "__main__":
    if "--inspect" in sys.argv:
        inspect()
