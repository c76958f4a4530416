(function () {
  "use strict";
  var web = window.chrome.webview;
  var editorToken = "";
  function $(id) { return document.getElementById(id); }
  // Messages go to the host as objects; the host reads them by their "command".
  function post(message) { web.postMessage(message); }
  function element(tag, className, text) {
    var node = document.createElement(tag);
    if (className) node.className = className;
    if (text !== undefined) node.textContent = text;
    return node;
  }
  function button(text, onClick) {
    var node = element("button", null, text);
    node.type = "button";
    node.addEventListener("click", onClick);
    return node;
  }

  function renderRows(rows) {
    var list = $("rows");
    list.textContent = "";
    if (!rows || !rows.length) { list.appendChild(element("div", "empty", "暂无下载任务")); return; }
    rows.forEach(function (row) {
      var item = element("div", "row");
      var text = element("div");
      text.appendChild(element("div", "title", row.Title || row.Url || ""));
      text.appendChild(element("div", "meta", (row.Task || "") + (row.Size ? " · " + row.Size : "")));
      var actions = element("div", "actions");
      var ids = [row.Id];
      if (row.CanPause) actions.appendChild(button("暂停", function () { post({ command: "pause", ids: ids }); }));
      if (row.CanResume) actions.appendChild(button("继续", function () { post({ command: "resume", ids: ids }); }));
      if (row.CanForget) actions.appendChild(button("删除", function () {
        post({ command: "forget", ids: ids, deleteFiles: window.confirm("同时删除已下载的文件吗？\n确定：删除文件；取消：保留文件") });
      }));
      var bar = element("progress");
      bar.max = 100;
      bar.value = row.Progress || 0;
      item.appendChild(text);
      item.appendChild(actions);
      item.appendChild(bar);
      list.appendChild(item);
    });
  }

  function showEditor(editor) {
    var form = $("editor");
    editorToken = editor.token;
    form.elements.url.value = editor.url || "";
    form.elements.kind.value = editor.kind || "file";
    form.elements.height.value = editor.height;
    form.elements.categorize.checked = !!editor.autoCategory;
    form.querySelector(".folder").textContent = "保存到：" + (editor.folder || "");
    form.hidden = false;
  }

  function showInfo(title, lines) {
    var box = $("info");
    box.querySelector("h2").textContent = title || "";
    var body = box.querySelector(".lines");
    body.textContent = "";
    (lines || []).forEach(function (line) { body.appendChild(element("p", null, line)); });
    box.hidden = false;
  }

  web.addEventListener("message", function (event) {
    var message = event.data;
    switch (message.type || message.event) {
      case "state": renderRows(message.rows); break;
      case "editor": showEditor(message.editor); break;
      case "info": showInfo(message.title, message.lines); break;
      case "closeAsk":
        $("closeAsk").querySelector("p").textContent = message.active > 0 ? "还有 " + message.active + " 个任务未完成。" : "要退出 Ruxget 还是最小化到托盘？";
        $("closeAsk").hidden = false;
        break;
      case "notice":
        $("notice").textContent = message.text;
        $("notice").hidden = false;
        // "close" names the dialog the notice finishes, such as the editor after an add.
        if (message.close && $(message.close)) $(message.close).hidden = true;
        break;
    }
  });

  $("new").addEventListener("click", function () { post({ command: "new" }); });
  Array.prototype.forEach.call(document.querySelectorAll("[data-window]"), function (node) {
    node.addEventListener("click", function () { post({ command: "window", action: node.getAttribute("data-window") }); });
  });
  $("notice").addEventListener("click", function () { $("notice").hidden = true; });
  $("infoClose").addEventListener("click", function () { $("info").hidden = true; });
  $("editor").addEventListener("submit", function (event) {
    event.preventDefault();
    var form = event.target;
    post({ command: "add", token: editorToken, url: form.elements.url.value.trim(), kind: form.elements.kind.value,
      height: parseInt(form.elements.height.value, 10) || 1080, categorize: form.elements.categorize.checked });
  });
  $("editorCancel").addEventListener("click", function () {
    post({ command: "cancelEditor", token: editorToken });
    $("editor").hidden = true;
  });
  Array.prototype.forEach.call(document.querySelectorAll("[data-close]"), function (node) {
    node.addEventListener("click", function () {
      var action = node.getAttribute("data-close");
      $("closeAsk").hidden = true;
      if (action) post({ command: "closeChoice", action: action, remember: $("remember").checked });
    });
  });

  // A dropped file goes to the host as a file object (only .torrent files are passed); a dropped
  // link as its text.
  document.addEventListener("dragover", function (event) { event.preventDefault(); });
  document.addEventListener("drop", function (event) {
    event.preventDefault();
    var data = event.dataTransfer;
    if (data.files.length) {
      var torrents = Array.prototype.filter.call(data.files, function (file) { return /\.torrent$/i.test(file.name); });
      web.postMessageWithAdditionalObjects("veldenor-drop-torrent", torrents);
      return;
    }
    var url = (data.getData("text/uri-list") || data.getData("text/plain") || "").split(/\r?\n/).filter(function (line) { return line && line.charAt(0) !== "#"; })[0];
    if (url) post({ command: "dropLink", url: url.trim() });
  });

  post({ command: "ready" });
})();
