import pytest


def test_unbound_machine_offers_install(machine):
    machine.install_quantsystem()
    assert machine.verify() == {"bound": False, "installComplete": False, "installText": "安装并连接"}


@pytest.mark.parametrize("installed, complete, text", [(True, True, "已经绑定，无需安装"), (False, False, "继续完成安装")])
def test_saved_identity_is_bound_and_resumes_until_installed(machine, installed, complete, text):
    machine.install_quantsystem()
    machine.save_identity(node_id="node-1", token="t", installed=installed)
    assert machine.verify() == {"bound": True, "installComplete": complete, "installText": text}


def test_without_quanttrading_install_stays_off(machine):
    result = machine.verify()
    assert (result["bound"], result["installComplete"]) == (False, True)
