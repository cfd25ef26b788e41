// Switches the tabs of each webspace workspace: the chosen tab's panel shows, the others hide.
document.querySelectorAll("[data-workspace-tabs]").forEach(function (tabs) {
    tabs.querySelectorAll("[data-workspace-tab]").forEach(function (tab) {
        tab.addEventListener("click", function () {
            var key = tab.getAttribute("data-workspace-tab");
            tabs.querySelectorAll("[data-workspace-tab]").forEach(function (other) {
                var chosen = other === tab;
                other.setAttribute("aria-selected", chosen ? "true" : "false");
                other.setAttribute("tabindex", chosen ? "0" : "-1");
            });
            tabs.querySelectorAll("[data-workspace-panel]").forEach(function (panel) {
                panel.hidden = panel.getAttribute("data-workspace-panel") !== key;
            });
        });
    });
});
