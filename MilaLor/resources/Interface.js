(function () {
  "use strict";
  var web = window.chrome.webview;
  var editorToken = "";
  // The last state, covers by task, ticked rows, rows showing details and each row's last status.
  var state = { rows: [], config: {} }, thumbs = {}, checked = {}, opened = {}, statuses = {};
  var doneId = "", btId = "", collectionUrl = "", collectionRequest = 0;
  function $(id) { return document.getElementById(id); }
  // Messages go to the host as objects; the host reads them by their "command", or by their
  // "action" for the jobs that only that protocol serves.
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
      var box = element("input");
      box.type = "checkbox";
      box.checked = !!checked[row.Id];
      box.addEventListener("change", function () { checked[row.Id] = box.checked; });
      text.appendChild(box);
      if (thumbs[row.Id]) { var cover = element("img", "logo"); cover.src = "data:image/jpeg;base64," + thumbs[row.Id]; text.appendChild(cover); }
      text.appendChild(element("div", "title", row.Title || row.Url || ""));
      text.appendChild(element("div", "meta", (row.Task || "") + (row.Size ? " · " + row.Size : "")));
      var actions = element("div", "actions");
      var ids = [row.Id];
      if (row.CanPause) actions.appendChild(button("暂停", function () { post({ command: "pause", ids: ids }); }));
      if (row.CanResume) actions.appendChild(button("继续", function () { post({ command: "resume", ids: ids }); }));
      if (row.HasTracks) actions.appendChild(button("选择文件", function () { post({ command: "choose", id: row.Id }); }));
      if (row.OpenReady) actions.appendChild(button("打开", function () { post({ command: "open", id: row.Id }); }));
      actions.appendChild(button("文件夹", function () { post({ command: "folder", id: row.Id }); }));
      actions.appendChild(button("复制链接", function () { post({ command: "copy", id: row.Id }); }));
      if (row.Status === "已完成" || row.Status === "已暂停") actions.appendChild(button("移动", function () { relocate(ids); }));
      if (row.Active || row.Status === "排队中") actions.appendChild(button("优先", function () { post({ action: "job.priority", id: row.Id, high: true }); }));
      if (row.CanForget) actions.appendChild(button("删除", function () { forget(ids); }));
      actions.appendChild(button("详情", function () { opened[row.Id] = !opened[row.Id]; renderRows(state.rows); }));
      var bar = element("progress");
      bar.max = 100;
      bar.value = row.Progress || 0;
      item.appendChild(text);
      item.appendChild(actions);
      item.appendChild(bar);
      if (opened[row.Id]) item.appendChild(details(row));
      list.appendChild(item);
      // A task seen running that is now finished offers to open its file or folder.
      if (statuses[row.Id] && statuses[row.Id] !== "已完成" && row.Status === "已完成") {
        doneId = row.Id;
        $("done").querySelector("span").textContent = "下载完成：" + (row.Title || row.Url || "");
        $("done").hidden = false;
      }
      statuses[row.Id] = row.Status;
    });
  }

  function details(row) {
    var lines = element("div", "lines");
    (row.Transfer || []).forEach(function (pair) { lines.appendChild(element("p", null, pair[0] + "：" + pair[1])); });
    (row.Segments || []).forEach(function (piece) { lines.appendChild(element("p", "meta", piece.Detail)); });
    if (row.Reason) lines.appendChild(element("p", null, row.Reason));
    lines.appendChild(element("p", "folder", "保存到：" + (row.Destination || "")));
    (row.Files || []).forEach(function (file) {
      lines.appendChild(element("p", "meta", (file.Selected ? "" : "（未选）") + file.Path + " · " + file.Completed + " / " + file.Size));
    });
    return lines;
  }

  function forget(ids) {
    post({ command: "forget", ids: ids, deleteFiles: window.confirm("同时删除已下载的文件吗？\n确定：删除文件；取消：保留文件") });
  }

  function relocate(ids) {
    var destination = window.prompt("移动到文件夹", state.config.Folder);
    if (destination) ids.forEach(function (id) { post({ action: "job.relocate", id: id, destination: destination }); });
  }

  function showState(message) {
    state = message;
    $("full").hidden = !!message.mini;
    $("mini").hidden = !message.mini;
    renderRows(message.rows);
    var row = (message.rows || []).filter(function (each) { return each.Id === message.miniId; })[0] || (message.rows || [])[0];
    var mini = $("mini");
    mini.querySelector(".title").textContent = row ? row.Title || row.Url || "" : "没有下载任务";
    mini.querySelector(".meta").textContent = row ? (row.Task || "") + (row.Size ? " · " + row.Size : "") : "";
    mini.querySelector("progress").value = row ? row.Progress || 0 : 0;
    $("miniAction").textContent = row && row.CanResume ? "继续" : "暂停";
    $("miniAction").disabled = !row || !(row.CanPause || row.CanResume);
    $("busy").hidden = !message.busy;
    document.querySelector("[data-window=maximize]").title = message.maximized ? "还原" : "最大化";
    $("hint").hidden = !message.hint;
    if (message.hint) $("hint").querySelector("span").textContent = "未检测到 " + message.hint.Name + " 中的 Ruxget 插件。";
    $("menu").querySelector(".folder").textContent = "默认文件夹：" + message.config.Folder;
    $("theme").value = message.config.Theme;
    $("language").value = message.config.UiLanguage;
  }

  // The settings form shows the page's config keys, one control per value; Folder and
  // FollowBrowser are kept by the host and not shown.
  function showSettings() {
    var body = $("settings").querySelector(".lines");
    body.textContent = "";
    Object.keys(state.config).forEach(function (key) {
      var value = state.config[key];
      if (key === "Folder" || key === "FollowBrowser") return;
      var label = element("label", null, key + " ");
      var input = element("input");
      input.name = key;
      if (typeof value === "boolean") { input.type = "checkbox"; input.checked = value; }
      else { input.type = typeof value === "number" ? "number" : "text"; input.value = value; }
      label.appendChild(input);
      body.appendChild(label);
    });
    $("menu").hidden = true;
    $("settings").hidden = false;
  }

  function showEditor(editor) {
    var form = $("editor");
    editorToken = editor.token;
    form.elements.url.value = editor.url || "";
    form.elements.kind.value = editor.kind || "file";
    form.elements.height.value = editor.height;
    form.elements.categorize.checked = !!editor.autoCategory;
    form.querySelector(".folder").textContent = "保存到：" + (editor.folder || "");
    // Tracks come only from a tracks request.
    form.elements.kind.querySelector("[value=tracks]").disabled = !editor.audioEnabled;
    $("collection").hidden = $("collectionCancel").hidden = true;
    $("collectionStatus").textContent = "";
    form.hidden = false;
  }

  function showCollection(catalog) {
    var body = $("collection").querySelector(".lines");
    body.textContent = "";
    body.appendChild(element("p", "title", catalog.Title || ""));
    catalog.Entries.forEach(function (entry, index) {
      var label = element("label", null, " " + (entry.Title || entry.Url || ""));
      var box = element("input");
      box.type = "checkbox";
      box.value = index;
      box.disabled = !entry.selectable;
      label.insertBefore(box, label.firstChild);
      body.appendChild(label);
    });
    $("collection").hidden = false;
  }

  function showFiles(job) {
    var form = $("btChooser");
    btId = job.Id;
    form.querySelector("h2").textContent = job.Title || "";
    var body = form.querySelector(".lines");
    body.textContent = "";
    (job.Files || []).forEach(function (file) {
      var label = element("label", null, " " + file.Path + " · " + file.Size);
      var box = element("input");
      box.type = "checkbox";
      box.value = file.Index;
      box.checked = file.Selected;
      label.insertBefore(box, label.firstChild);
      body.appendChild(label);
    });
    form.hidden = false;
  }

  function showBatchActions(message) {
    var list = $("batchActions");
    list.textContent = "";
    [["resume", "继续"], ["pause", "暂停"], ["forget", "删除"], ["relocate", "移动"]].forEach(function (pair) {
      var ids = message.groups[pair[0]] || [];
      if (!ids.length) return;
      list.appendChild(button(pair[1] + "（" + ids.length + "）", function () {
        list.textContent = "";
        if (pair[0] === "forget") forget(ids); else if (pair[0] === "relocate") relocate(ids); else post({ command: pair[0], ids: ids });
      }));
    });
    if (!list.childNodes.length) list.textContent = "所选任务没有可用的操作";
  }

  function ticked(container) {
    return Array.prototype.filter.call(container.querySelectorAll("input[type=checkbox]"), function (box) { return box.checked; })
      .map(function (box) { return parseInt(box.value, 10); });
  }

  function showInfo(title, lines, action) {
    var dialog = $("info");
    // The info's action button posts its action as a command, such as "repair" or "settings".
    $("infoAction").hidden = !action;
    if (action) { $("infoAction").textContent = action.label; $("infoAction").setAttribute("data-command", action.action); }
    dialog.querySelector("h2").textContent = title || "";
    var body = dialog.querySelector(".lines");
    body.textContent = "";
    (lines || []).forEach(function (line) { body.appendChild(element("p", null, line)); });
    dialog.hidden = false;
  }

  web.addEventListener("message", function (event) {
    var message = event.data;
    switch (message.type || message.event) {
      case "state": showState(message); break;
      case "thumbs":
        Object.keys(message.thumbs).forEach(function (id) { thumbs[id] = message.thumbs[id]; });
        renderRows(state.rows);
        break;
      case "editor": showEditor(message.editor); break;
      case "info": showInfo(message.title, message.lines, message.action); break;
      case "dropzone": $("dropzone").hidden = !message.on; break;
      case "folder":
        $(message.target === "batch" ? "batchEditor" : "editor").querySelector(".folder").textContent = "保存到：" + message.folder;
        break;
      case "bt": showFiles(message.job); break;
      case "collectionStatus":
      case "collectionError":
        if (message.token !== editorToken) break;
        $("collectionStatus").textContent = message.message || message.error;
        $("collectionCancel").hidden = !!message.error;
        break;
      case "collection":
        if (message.token !== editorToken) break;
        $("collectionStatus").textContent = "";
        $("collectionCancel").hidden = true;
        showCollection(message.catalog);
        break;
      case "batch.actions": showBatchActions(message); break;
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
  $("torrent").addEventListener("click", function () { post({ command: "torrent" }); });
  $("menuOpen").addEventListener("click", function () { $("menu").hidden = !$("menu").hidden; });
  $("menuClose").addEventListener("click", function () { $("menu").hidden = true; });
  $("settingsOpen").addEventListener("click", showSettings);
  $("theme").addEventListener("change", function () { post({ action: "theme.set", theme: $("theme").value }); });
  $("language").addEventListener("change", function () { post({ command: "uiLanguage", value: $("language").value }); });
  Array.prototype.forEach.call(document.querySelectorAll("[data-command]"), function (node) {
    node.addEventListener("click", function () {
      $("info").hidden = $("menu").hidden = true;
      post({ command: node.getAttribute("data-command") });
    });
  });
  Array.prototype.forEach.call(document.querySelectorAll("[data-pick]"), function (node) {
    node.addEventListener("click", function () { post({ command: "pickFolder", target: node.getAttribute("data-pick") }); });
  });
  Array.prototype.forEach.call(document.querySelectorAll("[data-hint]"), function (node) {
    node.addEventListener("click", function () { post({ command: "extensionHint", action: node.getAttribute("data-hint") }); });
  });
  Array.prototype.forEach.call(document.querySelectorAll("[data-choice]"), function (node) {
    node.addEventListener("click", function () {
      $("done").hidden = true;
      if (node.getAttribute("data-choice")) post({ action: "completion.action", id: doneId, choice: node.getAttribute("data-choice") });
    });
  });
  $("miniAction").addEventListener("click", function () {
    var row = state.rows.filter(function (each) { return each.Id === state.miniId; })[0] || state.rows[0];
    if (row) post({ command: row.CanResume ? "resume" : "pause", ids: [row.Id] });
  });
  $("batchPrepare").addEventListener("click", function () {
    post({ action: "batch.prepare", ids: Object.keys(checked).filter(function (id) { return checked[id]; }) });
  });
  $("batchOpen").addEventListener("click", function () {
    $("batchEditor").querySelector(".folder").textContent = "保存到：" + state.config.Folder;
    $("batchEditor").hidden = false;
  });
  $("batchEditor").addEventListener("submit", function (event) {
    event.preventDefault();
    var form = event.target;
    post({ command: "batchAdd", urls: form.elements.urls.value, kind: form.elements.kind.value,
      height: parseInt(form.elements.height.value, 10) || 1080, categorize: form.elements.categorize.checked });
  });
  $("batchCancel").addEventListener("click", function () {
    post({ command: "cancelBatch" });
    $("batchEditor").hidden = true;
  });
  $("settings").addEventListener("submit", function (event) {
    event.preventDefault();
    var config = JSON.parse(JSON.stringify(state.config));
    Array.prototype.forEach.call(event.target.querySelectorAll("input"), function (input) {
      config[input.name] = input.type === "checkbox" ? input.checked : input.type === "number" ? parseInt(input.value, 10) || 0 : input.value;
    });
    post({ command: "settingsSave", config: config });
  });
  $("settingsCancel").addEventListener("click", function () { $("settings").hidden = true; });
  $("btChooser").addEventListener("submit", function (event) {
    event.preventDefault();
    post({ command: "selectFiles", id: btId, indices: ticked(event.target) });
  });
  $("btCancel").addEventListener("click", function () { $("btChooser").hidden = true; });
  $("collectionRead").addEventListener("click", function () {
    collectionUrl = $("editor").elements.url.value.trim();
    collectionRequest++;
    $("collection").hidden = true;
    $("collectionCancel").hidden = false;
    post({ command: "readCollection", token: editorToken, request: String(collectionRequest), url: collectionUrl });
  });
  $("collectionCancel").addEventListener("click", function () {
    post({ command: "cancelCollection", token: editorToken });
    $("collectionCancel").hidden = true;
    $("collectionStatus").textContent = "已停止读取";
  });
  $("collectionAdd").addEventListener("click", function () {
    var form = $("editor");
    post({ command: "addCollection", token: editorToken, kind: form.elements.kind.value, url: collectionUrl, indices: ticked($("collection")),
      height: parseInt(form.elements.height.value, 10) || 1080, categorize: form.elements.categorize.checked });
  });

  // The page draws its own title bar: a press on it moves the window and a right click opens the
  // window menu.
  // A press within 5 pixels of the window's edge resizes it, with the Windows hit-test code of
  // that edge or corner (10 to 17).
  var bar = document.querySelector(".bar");
  document.addEventListener("mousedown", function (event) {
    var x = event.clientX, y = event.clientY, left = x < 5, right = x >= window.innerWidth - 5, top = y < 5, bottom = y >= window.innerHeight - 5;
    var hit = top ? (left ? 13 : right ? 14 : 12) : bottom ? (left ? 16 : right ? 17 : 15) : left ? 10 : right ? 11 : 0;
    if (hit) { event.preventDefault(); post({ command: "resize", hit: hit }); }
    else if (event.button === 0 && bar.contains(event.target) && event.target.tagName !== "BUTTON") post({ action: "window.drag" });
  });
  bar.addEventListener("contextmenu", function (event) {
    event.preventDefault();
    post({ action: "caption.menu", x: event.clientX, y: event.clientY });
  });
  window.addEventListener("error", function (event) { post({ action: "ui.error", source: "界面", message: event.message }); });
  Array.prototype.forEach.call(document.querySelectorAll("[data-window]"), function (node) {
    node.addEventListener("click", function () { post({ command: "window", action: node.getAttribute("data-window") }); });
  });
  $("notice").addEventListener("click", function () { $("notice").hidden = true; });
  $("infoClose").addEventListener("click", function () { $("info").hidden = true; });
  $("infoAction").addEventListener("click", function () {
    $("info").hidden = true;
    post({ command: $("infoAction").getAttribute("data-command") });
  });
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
  document.addEventListener("dragover", function (event) { event.preventDefault(); $("dropzone").hidden = false; });
  document.addEventListener("dragleave", function (event) { if (!event.relatedTarget) $("dropzone").hidden = true; });
  document.addEventListener("drop", function (event) {
    event.preventDefault();
    $("dropzone").hidden = true;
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
