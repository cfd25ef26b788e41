// Live progress for the domain setup page (Views/DomainSetup/Details). The page works without it:
// every form also posts normally and redirects back.
(function () {
    var root = document.querySelector("[data-domain-setup]");
    if (!root) return;
    var statusUrl = root.getAttribute("data-status-url");
    var errorBox = root.querySelector("[data-setup-error]");
    var bulk = root.querySelector("form[data-setup-next]");
    var autoRun = root.getAttribute("data-auto-run") === "true";
    var last = null;
    var busy = false;

    function render(data) {
        last = data;
        root.setAttribute("data-execution-available", data.workerAvailable ? "true" : "false");
        var status = root.querySelector("[data-setup-status]");
        if (status) status.textContent = data.status;
        var meter = root.querySelector("progress[data-setup-meter]");
        if (meter) {
            meter.max = data.steps.length;
            meter.value = data.steps.filter(function (s) { return s.status === "Succeeded"; }).length;
        }
        var unfinished = false;
        data.steps.forEach(function (step) {
            if (step.selected && (step.status === "Pending" || step.status === "Failed" || step.status === "Blocked")) unfinished = true;
            var item = document.getElementById("step-" + step.key);
            if (!item) return;
            item.hidden = !step.selected && step.status !== "Succeeded";
            setText(item, "[data-step-status]", step.status);
            setText(item, "[data-step-message]", step.message);
            setText(item, "[data-step-blocked]", step.blockedReason);
            var link = item.querySelector("a[data-step-link]");
            if (link) link.setAttribute("href", step.link || "");
            var form = item.querySelector("form[data-setup-step-form]");
            if (!form) return;
            form.hidden = !step.selected || step.status === "Succeeded";
            var consent = form.querySelector("[data-step-retry-consent]");
            if (consent) {
                consent.hidden = !step.canRetry;
                var box = consent.querySelector("input");
                if (box) box.required = step.canRetry;
            }
            var button = form.querySelector("button[type=submit]");
            if (button) {
                button.disabled = !(step.canContinue || step.canRetry);
                button.textContent = step.status === "Failed" || step.status === "Blocked" ? "Retry this item" : "Continue this item";
            }
        });
        if (bulk) {
            bulk.hidden = !unfinished;
            var expected = bulk.querySelector("input[name=expectedStep]");
            if (expected) expected.value = data.nextStep;
            var submit = bulk.querySelector("button[type=submit]");
            if (submit) submit.disabled = data.nextStep < 0 || !data.workerAvailable;
        }
        if (!data.approvalRequired) {
            var approval = root.querySelector("[data-domain-approval]");
            if (approval) approval.hidden = true;
        }
    }

    function setText(scope, selector, text) {
        var element = scope.querySelector(selector);
        if (element) element.textContent = text || "";
    }

    function showError(message, target) {
        (target || errorBox).textContent = message || "";
    }

    function post(form) {
        busy = true;
        return fetch(form.getAttribute("action"), {
            method: "POST",
            body: new FormData(form),
            headers: { Accept: "application/json" },
            credentials: "same-origin"
        }).then(function (response) {
            return response.json().catch(function () { return {}; }).then(function (body) {
                if (!response.ok) throw new Error(body.error || "The request failed (" + response.status + ").");
                return body;
            });
        }).then(function (data) {
            render(data);
            return data;
        }).finally(function () { busy = false; });
    }

    // Stops before a mail step when its password field is empty, since the server refuses it.
    function needsPassword(data) {
        var step = data.steps[data.nextStep];
        var name = step && step.key === "maildomain" ? "adminPassword" : step && step.key === "mailbox" ? "mailboxPassword" : null;
        if (!name || !bulk) return false;
        var field = bulk.querySelector("input[name=" + name + "]");
        return !field || field.value.length < 12;
    }

    function runAll() {
        if (!last || !bulk || last.nextStep < 0 || !last.workerAvailable || needsPassword(last)) return;
        showError("");
        post(bulk).then(runAll, function (error) { showError(error.message); });
    }

    root.addEventListener("submit", function (event) {
        var form = event.target;
        var approval = form.hasAttribute("data-domain-approval-form");
        if (!approval && !form.hasAttribute("data-setup-next") && !form.hasAttribute("data-setup-step-form")) return;
        event.preventDefault();
        var target = approval ? form.querySelector("[data-domain-approval-result]") : errorBox;
        showError("", target);
        post(form).then(function () {
            if (approval || form === bulk) runAll();
        }, function (error) { showError(error.message, target); });
    });

    function poll() {
        if (busy) return;
        fetch(statusUrl, { headers: { Accept: "application/json" }, credentials: "same-origin", cache: "no-store" })
            .then(function (response) { if (!response.ok) throw new Error(); return response.json(); })
            .then(render)
            .catch(function () { });
    }

    fetch(statusUrl, { headers: { Accept: "application/json" }, credentials: "same-origin", cache: "no-store" })
        .then(function (response) { return response.json(); })
        .then(function (data) {
            render(data);
            if (autoRun) runAll();
        })
        .catch(function () { });
    setInterval(poll, 5000);
})();
