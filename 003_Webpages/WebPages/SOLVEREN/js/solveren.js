// SOLVEREN plug-in pages: the hooks the code-behind emits and the little the markup needs to post back (plain JavaScript).

// element by server ID (plain or inside a naming container)
function el(id) {
    return document.getElementById(id) || document.querySelector('[id$="_' + id + '"]');
}

// stand-in for the only jQuery call the code-behind emits: $("#id").attr(name, value)
function $(selector) {
    var e = el(selector.replace(/^#/, ''));
    return { attr: function (name, value) { if (e) { e.setAttribute(name, value); } return this; } };
}

function clickButton(id) {
    var b = el(id);
    if (b) { b.click(); }
}

// dialogs and menus are hidden panels (class ui-helper-hidden)
function showDialog(id) {
    var d = el(id);
    if (d) { d.classList.remove('ui-helper-hidden'); }
    return false;
}

function hideDialog(id) {
    var d = el(id);
    if (d) { d.classList.add('ui-helper-hidden'); }
    return false;
}

function toggleDialog(id) {
    var d = el(id);
    if (d) { d.classList.toggle('ui-helper-hidden'); }
    return false;
}

function showMessage(text) {
    var m = el('solverenMessage');
    if (!m) {
        m = document.createElement('div');
        m.id = 'solverenMessage';
        document.body.appendChild(m);
    }
    m.textContent = text;
}

// Endpoint.aspx: results of the deployment and activation tasks (the install dialog stays open until then: it shows
// what its handler refuses)
function installDialog() {
    hideDialog('installDialogPanel');
    showMessage('The SOLVEREN deployment task has been scheduled.');
}

function installDialogFailed(message) {
    hideDialog('installDialogPanel');
    showMessage(message);
}

function activationResultDialog() {
    showMessage('The SOLVEREN activation task has been created.');
}

// agent status icon (KaseyaConnect.getIcon): the VSA agent quick view is not part of the plug-in
function enterIcon(agentGuid, icon) {
    icon.title = agentGuid;
}

function exitIcon() {
}

function hideAgentDash() {
}

// page methods: POST JSON to Page.aspx/Method, as ScriptManager's PageMethods proxy does
function pageMethod(name, args, done) {
    var x = new XMLHttpRequest();
    x.open('POST', location.pathname + '/' + name, true);
    x.setRequestHeader('Content-Type', 'application/json; charset=utf-8');
    x.onload = function () { if (done) { done(); } };
    x.send(JSON.stringify(args));
}

// column set menu of the list pages: 0 opens the column set manager, an id selects that set
function columnManagerMenu(li) {
    var value = li && li.getAttribute('value');
    if (value === '0') {
        showDialog('columnManagerDialog');
    } else if (value) {
        pageMethod('columnManagerMenu_Click', { columnsetid: value }, function () { location.reload(); });
    }
}

// Endpoint.aspx: remove a policy assignment of the selected agent
function policyRemove(policyId) {
    pageMethod('removePolicy_Click', { policyid: String(policyId), selectedrows: el('selectedRows').value }, function () { clickButton('loadProperties'); });
}

// Endpoint.aspx: assign policy menu
function assignPolicyMenu(li) {
    var value = li && li.getAttribute('value');
    if (value && value !== '0') {
        el('selectedPolicy').value = value;
        clickButton('actionBarPolicySubmit');
    }
}

// Endpoint.aspx: deployment menu
function deploymentMenu(li) {
    var value = li && li.getAttribute('value');
    if (value === 'install') { showDialog('installDialogPanel'); }
    if (value === 'uninstall') { showDialog('uninstallDialogPanel'); }
}

// NotificationEditor.aspx: open the dialog of an action type ('email', 'alarm', 'procedure', 'solveren')
function notificationEditAction(type) {
    var dialogs = { email: 'actionDialogEmail', alarm: 'actionDialogAlarm', procedure: 'actionDialogProcedure', solveren: 'actionDialogSOLVEREN' };
    for (var t in dialogs) { hideDialog(dialogs[t]); }
    if (dialogs[type]) { showDialog(dialogs[type]); }
}

function notificationAddAction(type) {
    el('notificationEditIndex').value = '-1';
    notificationEditAction(type);
}

// NotificationEditor.aspx: the chosen macro goes into the text at the cursor as [ColumnName] (the notification engine
// fills it in); the list chooses nothing when it gets the focus and after each macro, so that any macro can be chosen
function notificationInsertMacro(list, textId) {
    var text = el(textId);
    if (text && list.value) {
        var at = text.selectionStart;
        text.value = text.value.substring(0, at) + '[' + list.value + ']' + text.value.substring(text.selectionEnd);
    }
    list.selectedIndex = -1;
}

// PutFile.aspx in an iframe: copy the uploaded file name into a hidden field of the parent page
function putFileLoaded(frame, fieldId) {
    try {
        var label = frame.contentWindow.document.getElementById('uploadLabel');
        if (label) { el(fieldId).value = label.textContent; }
    } catch (e) {
    }
}

// Dashboard.aspx: part buttons
function dashPartAdd(position) {
    el('modalDashboardPartPosition').value = position;
    showDialog('dashboardPartDialog');
}

function dashPartCommand(partId, button) {
    el('currentDashPartID').value = partId;
    if (button === 'actionBarDashboardPartEdit') { showDialog('dashboardPartDialog'); }
    clickButton(button);
}

// dashboard charts (no chart library here): the points as a plain list
function dashChart(panelId, points, xName, yName) {
    var p = document.getElementById(panelId);
    if (!p) { return; }
    var list = document.createElement('ul');
    list.title = xName + ' / ' + yName;
    points.forEach(function (point) {
        var li = document.createElement('li');
        li.textContent = point.x + ': ' + point.y;
        list.appendChild(li);
    });
    p.appendChild(list);
}

// the dashboard parts' dashChart calls (script type text/x-dashchart), each run once: ASP.NET AJAX calls pageLoad after
// the first load and after every partial update, which runs no script that it brings
function pageLoad() {
    document.querySelectorAll('script[type="text/x-dashchart"]').forEach(function (s) {
        if (!s.drawn) { s.drawn = true; new Function(s.textContent)(); }
    });
}

// grid rows (table[data-select=n]): the first n cells of the clicked row into selectedRows ("c0|c1|c2," per row,
// ctrl+click adds a row or takes a selected one out; n = 1: the first cell only), marked as selected, then
// loadProperties posts back.
// Policy tree nodes ([data-policyid]): policy and server id into the hidden fields, then loadProperties.
document.addEventListener('click', function (e) {
    var node = e.target.closest('[data-policyid]');
    if (node && el('selectedNodePolicyId')) {
        el('selectedNodePolicyId').value = node.getAttribute('data-policyid');
        el('selectedNodeServerId').value = node.getAttribute('data-eraserverid');
        clickButton('loadProperties');
        return;
    }
    var row = e.target.closest('table[data-select] tr');
    if (!row || row.querySelector('th') || e.target.closest('a, input, button, select')) {
        return;
    }
    var table = row.closest('table[data-select]');
    var n = parseInt(table.getAttribute('data-select'), 10);
    var cells = [];
    for (var i = 0; i < n && i < row.cells.length; i++) {
        cells.push(row.cells[i].textContent.trim());
    }
    var field = el('selectedRows');
    var key = cells.join('|') + ',';
    if (n === 1 || !e.ctrlKey) {
        field.value = '';
        table.querySelectorAll('tr.selected').forEach(function (r) { r.classList.remove('selected'); });
    }
    if (row.classList.toggle('selected')) {
        field.value += n === 1 ? cells[0] : key;
    } else {
        field.value = (',' + field.value).replace(',' + key, ',').substring(1);
    }
    clickButton('loadProperties');
});
