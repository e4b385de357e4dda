"use strict";
(function () {
  var host = window.chrome && window.chrome.webview;
  var articleId = new URLSearchParams(location.search).get("id");
  var shown = false, pending = null, timer = 0;
  var Player = "https://www.youtube-nocookie.com/embed/";
  var Dropped = /^(SCRIPT|STYLE|TEMPLATE|NOSCRIPT|OBJECT|EMBED|SVG|MATH)$/i;
  var Allowed = { P: 1, BR: 1, H2: 1, H3: 1, H4: 1, UL: 1, OL: 1, LI: 1, STRONG: 1, EM: 1, B: 1, I: 1, BLOCKQUOTE: 1, A: 1, IMG: 1, IFRAME: 1, FIGURE: 1, FIGCAPTION: 1, SPAN: 1, DIV: 1 };

  function post(message) { if (host) host.postMessage(message); }

  // Copies the article body with only plain text elements; a player frame is kept only from the
  // nocookie video host, links open outside, and images only from this page's own origin.
  function clean(source, target) {
    source.childNodes.forEach(function (node) {
      if (node.nodeType === Node.TEXT_NODE) { target.appendChild(document.createTextNode(node.nodeValue)); return; }
      if (node.nodeType !== Node.ELEMENT_NODE) return;
      if (Dropped.test(node.tagName)) return;
      if (!Allowed[node.tagName]) { clean(node, target); return; }
      var copy = document.createElement(node.tagName);
      if (node.tagName === "IFRAME") {
        var src = node.getAttribute("src") || "";
        if (src.indexOf(Player) !== 0) return;
        copy.src = src; copy.allow = "fullscreen; encrypted-media; picture-in-picture";
      } else if (node.tagName === "A") {
        var href = node.getAttribute("href") || "";
        if (/^https:\/\//.test(href)) { copy.href = href; copy.target = "_blank"; copy.rel = "noopener"; }
      } else if (node.tagName === "IMG") {
        var image = new URL(node.getAttribute("src") || "", location.href);
        if (image.origin !== location.origin && image.protocol !== "data:") return;
        copy.src = image.href; copy.alt = node.getAttribute("alt") || "";
      }
      clean(node, copy);
      target.appendChild(copy);
    });
  }

  // How far the page can scroll, in pixels.
  function room() { return Math.max(0, document.documentElement.scrollHeight - window.innerHeight); }

  function position() { return room() > 0 ? Math.min(1, window.scrollY / room()) : 0; }

  function restore(value) { window.scrollTo(0, Math.max(0, Math.min(1, Number(value) || 0)) * room()); }

  function stop() {
    // Reloading a player frame ends what it plays.
    document.querySelectorAll("#body iframe").forEach(function (frame) { frame.src = frame.src; });
    document.querySelectorAll("video, audio").forEach(function (media) { media.pause(); });
  }

  function show(item) {
    document.getElementById("title").textContent = item.title || "";
    var body = document.getElementById("body");
    body.textContent = "";
    clean(new DOMParser().parseFromString(String(item.body || ""), "text/html").body, body);
    document.getElementById("status").hidden = true;
    document.getElementById("article").hidden = false;
    shown = true;
    if (pending !== null) { restore(pending); pending = null; }
    post({ action: "reader-ready", id: item.id });
  }

  function fail() {
    var status = document.getElementById("status");
    status.textContent = "文章暂时无法加载，请返回后再试。";
    status.hidden = false;
  }

  document.getElementById("back").addEventListener("click", function () { stop(); post({ action: "back" }); });

  window.addEventListener("scroll", function () {
    if (!shown || timer) return;
    timer = setTimeout(function () { timer = 0; post({ action: "reader-state", id: articleId, position: position() }); }, 250);
  });

  if (host) host.addEventListener("message", function (event) {
    var message = event.data || {};
    if (message.action === "restore") { if (shown) restore(message.position); else pending = message.position; }
    else if (message.action === "stop") stop();
  });

  fetch("/api/news/v1/articles" + location.search, { credentials: "same-origin", cache: "no-store" })
    .then(function (response) { if (!response.ok) throw new Error(response.status); return response.json(); })
    .then(function (answer) { if (!answer || !answer.item || typeof answer.item !== "object") throw new Error("item"); show(answer.item); })
    .catch(fail);
})();
