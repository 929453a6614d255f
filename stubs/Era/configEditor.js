// Stand-in for ESET's configuration editor, the browser part of ERA's policy editor (start.sh lays it out as
// SOLVEREN/configEngine/configEditor.js, loaded by PolicyEditorERAv6.ascx). It offers the products of
// configEngine/products.json, asks the ERA server's configuration editor through configEngine/RPC_CALL.ashx (JSON-RPC)
// for the settings of the policy data, shows them as JSON to edit, and on Save asks for the policy data of the edited
// settings and puts product and data into the page's hidden fields. No editor features beyond that.

var configEditor = { id: 0, ready: false };

function configEditorMessage(text) {
    el('configEditorMessage').textContent = text;
}

// one JSON-RPC call: done(result), or the error shown
function configEditorRpc(method, params, done) {
    var x = new XMLHttpRequest();
    x.open('POST', 'configEngine/RPC_CALL.ashx');
    x.setRequestHeader('Content-Type', 'application/json');
    x.onload = function () {
        var reply;
        try { reply = JSON.parse(x.responseText); } catch (e) { reply = { error: { message: x.responseText } }; }
        if (reply.error) { configEditorMessage(reply.error.message); } else { done(reply.result); }
    };
    x.send(JSON.stringify({ jsonrpc: '2.0', id: ++configEditor.id, method: method, params: params }));
}

// product and policy data as the page hands them (null for a new policy)
function configEditorStart(product, policyData) {
    var x = new XMLHttpRequest();
    x.open('GET', 'configEngine/products.json');
    x.onload = function () {
        var select = el('configEditorProduct');
        var products = x.status == 200 ? JSON.parse(x.responseText).result || [] : [];
        if (product && products.indexOf(product) < 0) { products.unshift(product); }
        products.forEach(function (p) { select.add(new Option(p, p, false, p == product)); });
    };
    x.send();
    configEditorRpc('policyDataToSettings', { data: policyData }, function (result) {
        el('configEditorSettings').value = JSON.stringify(result.settings, null, 2);
    });
}

// the Save button: returns false until the policy data of the edited settings is in the hidden fields, then clicks again
function policyEditorSubmit(button) {
    if (configEditor.ready) { return true; }
    var product = el('configEditorProduct').value, settings;
    try { settings = JSON.parse(el('configEditorSettings').value); } catch (e) { configEditorMessage('Settings: ' + e.message); return false; }
    configEditorRpc('settingsToPolicyData', { product: product, settings: settings }, function (result) {
        el('policyEditPolicyProduct').value = product;
        el('policyEditPolicyData').value = result.data;
        configEditor.ready = true;
        button.click();
    });
    return false;
}
