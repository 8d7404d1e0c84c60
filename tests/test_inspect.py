import pytest


def test_unbound_machine_offers_install(machine):
    machine.install_quantsystem()
    assert machine.verify() == {"bound": False, "installComplete": False, "installText": "安装并连接"}


@pytest.mark.parametrize("installed, complete, text", [(True, True, "已经绑定，无需安装"), (False, False, "继续完成安装")])
def test_saved_identity_is_bound_and_resumes_until_installed(machine, installed, complete, text):
    machine.install_quantsystem()
    machine.save_identity(node_id="node-1", token="t", installed=installed)
    assert machine.verify() == {"bound": True, "installComplete": complete, "installText": text}


@pytest.mark.parametrize("quantsystem", [False, True])
def test_failed_inspect_is_not_reported_complete(machine, quantsystem):
    # Without QuantTrading the wizard stops before the script; an empty node.json makes it exit 1.
    if quantsystem:
        machine.install_quantsystem()
        machine.identity.parent.mkdir(parents=True)
        machine.identity.write_text("")
    result = machine.verify()
    assert (result["bound"], result["installComplete"]) == (False, False)
