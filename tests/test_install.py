import json
import socket
import urllib.request

from conftest import until, xdotool


def saved(machine):
    return json.loads(machine.identity.read_text(encoding="utf-8")) if machine.identity.exists() else {}


def test_install_binds_and_brings_the_node_online(machine, relay):
    machine.install_quantsystem()
    machine.start(relay)
    machine.fill("node-1", "123456", "admin")
    machine.confirm_install()
    until(lambda: saved(machine).get("installed"))
    assert saved(machine)["node_id"] == "node-1"
    machine.close()
    assert machine.verify() == {"bound": True, "installComplete": True, "installText": "已经绑定，无需安装"}


def test_wrong_code_is_refused_and_nothing_is_saved(machine, relay):
    machine.install_quantsystem()
    machine.start(relay)
    machine.fill("node-1", "000000", "admin")
    machine.confirm_install()
    machine.close()
    assert not machine.identity.exists()
    assert machine.verify()["bound"] is False


def test_resume_finishes_with_the_saved_identity(machine, relay):
    bind = urllib.request.Request(relay + "/nodes/node-1/bind", json.dumps({"code": "123456", "admin_username": "admin"}).encode())
    machine.install_quantsystem()
    machine.save_identity(node_id="node-1", token=json.load(urllib.request.urlopen(bind))["token"], installed=False)
    machine.start(relay)
    machine.confirm_install()
    until(lambda: saved(machine).get("installed"))


def test_closing_is_refused_while_a_step_runs(machine):
    machine.install_quantsystem()
    machine.save_identity(node_id="node-1", token="t", installed=False)
    with socket.create_server(("127.0.0.1", 0)) as silent:
        silent.settimeout(60)
        machine.start("http://127.0.0.1:%d" % silent.getsockname()[1])
        machine.confirm_install()
        connection, _ = silent.accept()
        machine.click(697, 654)
        until(lambda: xdotool("search", "--name", "^OK$"))
        assert machine.process.poll() is None
        xdotool("key", "Return")
        connection.close()
    machine.close()
    assert saved(machine)["installed"] is False
