"""Connector script bundled with the setup wizard. It runs with QuantSystem's own Python and
prints one JSON object a line, which the wizard reads."""
import json
import os
import sys
import urllib.error
import urllib.parse
import urllib.request

# QuantSystem's folder is the one whose .venv runs this script.
SOURCE = os.path.dirname(sys.prefix)
ROOT = os.path.join(SOURCE, "remote_connect")
IDENTITY = os.path.join(ROOT, "node.json")
RELAY_URL = os.environ.get("RELAY_URL", "https://relay.example")


def say(**line):
    print(json.dumps(line, ensure_ascii=False), flush=True)


def saved_identity():
    if not os.path.exists(IDENTITY):
        return None
    with open(IDENTITY, encoding="utf-8") as f:
        return json.load(f)


def save(identity):
    os.makedirs(ROOT, exist_ok=True)
    with open(IDENTITY, "w", encoding="utf-8") as f:
        json.dump(identity, f)


def post(node_id, action, body):
    """The relay's answer, or None once the reason it refused or could not be reached is said."""
    url = "%s/nodes/%s/%s" % (RELAY_URL, urllib.parse.quote(node_id, safe=""), action)
    request = urllib.request.Request(url, json.dumps(body).encode("utf-8"), {"Content-Type": "application/json"})
    try:
        with urllib.request.urlopen(request, timeout=30) as response:
            return json.load(response)
    except urllib.error.HTTPError as refusal:
        say(step="中转中心拒绝：" + json.load(refusal)["error"])
    except OSError as error:
        say(step="无法连接中转中心：" + str(error))
    return None


def inspect():
    say(step="正在检查交易服务：" + SOURCE)
    identity = saved_identity()
    say(step="已找到本机保存的接入身份。" if identity else "本机尚未绑定服务端。")
    say(info={"source": SOURCE, "root": ROOT,
              "existing_node": identity["node_id"] if identity else None,
              "resume": bool(identity) and identity.get("installed") is not True})


def bind(payload):
    say(step="正在绑定服务端 " + payload["node_id"] + "…")
    answer = post(payload["node_id"], "bind", {"code": payload["code"], "admin_username": payload["admin_username"]})
    if answer is None:
        return None
    # The one-time code is spent now, so the identity is saved before the service is installed.
    identity = {"node_id": payload["node_id"], "token": answer["token"], "installed": False}
    save(identity)
    say(step="绑定成功，已保存本机接入身份。")
    return identity


def install(payload):
    identity = saved_identity() if payload["resume"] else bind(payload)
    if identity is None:
        return 1
    say(step="正在安装连接服务并验证上线…")
    if post(identity["node_id"], "online", {"token": identity["token"]}) is None:
        return 1
    identity["installed"] = True
    save(identity)
    say(complete=True, node_id=identity["node_id"])
    return 0


if __name__ == "__main__":
    if "--inspect" in sys.argv:
        inspect()
    else:
        sys.exit(install(json.loads(sys.stdin.read())))
