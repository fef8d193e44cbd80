// Roda em todas as páginas: Ctrl+Shift+P abre a tela de configuração e F11 a tela cheia
// (as teclas do próprio navegador estão desligadas).
(function () {
    window.addEventListener("keydown", function (e) {
        var t = e.key === "F11" ? "fullscreen"
            : e.ctrlKey && e.shiftKey && (e.key === "P" || e.key === "p") ? "settings" : null;
        if (!t || !window.chrome || !window.chrome.webview) return;
        e.preventDefault();
        window.chrome.webview.postMessage(JSON.stringify({ t: t }));
    }, true);
})();
