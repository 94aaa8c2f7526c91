// Shared by the shell's pages: messages to the shell (window.chrome.webview.postMessage), the
// language switch the shell calls (window.BraleFenI18n.apply), the status line and version notices
// (window.SolveriaBridge.setUiState, showUpgradePrompt, setVersionUpdateState, setBetaAccessFlow)
// and the window bar (minimise, close, drag).
(function () {
  'use strict';
  var query = new URLSearchParams(location.search);
  var webview = window.chrome && window.chrome.webview;
  var bridge = window.SolveriaBridge = window.SolveriaBridge || {};
  var uiListeners = [];
  var langListeners = [];

  var Panel = window.Panel = {
    query: query,
    lang: query.get('lang') || 'zh-CN',
    key: '',
    ui: {},
    hasWebView: !!webview,
    // Where the page has no WebView2 host (the touch keyboard served to a phone) it sets its own sender.
    fallbackSend: null,
    send: function (message) {
      if (webview) {
        webview.postMessage(message);
      } else if (Panel.fallbackSend) {
        Panel.fallbackSend(message);
      }
    },
    feature: function (action, fields) {
      Panel.send(Object.assign({ type: 'feature', key: Panel.key, action: action }, fields || {}));
    },
    en: function () { return /^en/i.test(Panel.lang); },
    t: function (zh, en) { return Panel.en() ? en : zh; },
    onUi: function (listener) { uiListeners.push(listener); },
    onLang: function (listener) { langListeners.push(listener); },
    $: function (id) { return document.getElementById(id); },
    // h('button', {class: 'primary', text: '…', onclick: f}, child, …)
    h: function (tag, props) {
      var node = document.createElement(tag);
      Object.keys(props || {}).forEach(function (name) {
        var value = props[name];
        if (value === undefined || value === null) return;
        if (name === 'text') node.textContent = value;
        else if (name === 'class') node.className = value;
        else if (name.indexOf('on') === 0) node.addEventListener(name.slice(2), value);
        else if (name in node) node[name] = value;
        else node.setAttribute(name, value);
      });
      var children = Array.prototype.slice.call(arguments, 2).flat();
      children.forEach(function (child) {
        if (child !== null && child !== undefined && child !== false) node.append(child);
      });
      return node;
    },
    // Buttons with data-action post that feature action with no fields.
    bindActions: function (root) {
      root.querySelectorAll('[data-action]').forEach(function (button) {
        button.addEventListener('click', function () { Panel.feature(button.dataset.action); });
      });
    },
    // Buttons [data-tab=name] show the [data-panel=name] part and hide the others.
    bindTabs: function (first) {
      var show = function (name) {
        document.querySelectorAll('[data-panel]').forEach(function (panel) { panel.hidden = panel.dataset.panel !== name; });
        document.querySelectorAll('[data-tab]').forEach(function (button) { button.classList.toggle('on', button.dataset.tab === name); });
      };
      document.querySelectorAll('[data-tab]').forEach(function (button) {
        button.addEventListener('click', function () { show(button.dataset.tab); });
      });
      show(first);
    },
    // A Windows path or file URI as an address the page can show.
    fileUrl: function (path) {
      if (!path) return '';
      if (/^(file|https?|data):/i.test(path)) return path;
      if (/^[A-Za-z]:[\\/]/.test(path)) return 'file:///' + path.replace(/\\/g, '/');
      return path.charAt(0) === '/' ? 'file://' + path : path;
    },
    // The window bar: buttons [data-window=minimize|close] post the given messages; with drag, the bar moves the window.
    bindWindowBar: function (bar, messages, drag) {
      bar.querySelectorAll('[data-window]').forEach(function (button) {
        button.addEventListener('click', function () { Panel.send(messages[button.dataset.window]); });
      });
      if (!drag) return;
      var dragging = false;
      var pending = false;
      bar.addEventListener('pointerdown', function (event) {
        if (event.button !== 0 || event.target.closest('button')) return;
        dragging = true;
        bar.setPointerCapture(event.pointerId);
        Panel.send({ type: 'drag-start' });
      });
      bar.addEventListener('pointermove', function () {
        if (!dragging || pending) return;
        pending = true;
        requestAnimationFrame(function () {
          pending = false;
          if (dragging) Panel.send({ type: 'drag-move' });
        });
      });
      var end = function () {
        if (!dragging) return;
        dragging = false;
        Panel.send({ type: 'drag-end' });
      };
      bar.addEventListener('pointerup', end);
      bar.addEventListener('pointercancel', end);
    }
  };

  window.BraleFenI18n = {
    apply: function (lang) {
      Panel.lang = String(lang || 'zh-CN');
      var en = Panel.en();
      document.documentElement.lang = en ? 'en' : 'zh-CN';
      document.querySelectorAll('[data-en]').forEach(function (node) {
        if (node.dataset.zh === undefined) node.dataset.zh = node.textContent;
        node.textContent = en ? node.dataset.en : node.dataset.zh;
      });
      document.querySelectorAll('[data-en-placeholder]').forEach(function (node) {
        if (node.dataset.zhPlaceholder === undefined) node.dataset.zhPlaceholder = node.placeholder;
        node.placeholder = en ? node.dataset.enPlaceholder : node.dataset.zhPlaceholder;
      });
      langListeners.forEach(function (listener) { listener(); });
    }
  };

  bridge.setUiState = function (state) {
    Panel.ui = state || {};
    if (Panel.ui.language && Panel.ui.language !== Panel.lang) {
      window.BraleFenI18n.apply(Panel.ui.language);
    }
    var status = Panel.$('status');
    if (status) {
      status.textContent = Panel.ui.status || '';
      status.title = Panel.ui.status || '';
    }
    uiListeners.forEach(function (listener) { listener(Panel.ui); });
  };

  // The version notice: the upgrade prompt, the update check's progress and the beta access flow.
  function notice(title, text, primary, secondary) {
    var box = Panel.$('notice');
    if (!box) return;
    box.replaceChildren(
      title ? Panel.h('b', { text: title }) : null,
      text ? Panel.h('p', { text: text }) : null,
      primary || secondary ? Panel.h('div', { class: 'actions' }, primary, secondary) : null);
    box.hidden = !title && !text;
  }

  function closeButton(text) {
    return Panel.h('button', { text: text || Panel.t('关闭', 'Close'), onclick: function () { Panel.$('notice').hidden = true; } });
  }

  bridge.showUpgradePrompt = function (prompt) {
    prompt = prompt || {};
    notice(
      [prompt.eyebrow, prompt.title].filter(Boolean).join(' · '),
      [prompt.copy, prompt.detail].filter(Boolean).join('\n'),
      Panel.h('button', {
        class: 'primary',
        text: prompt.primaryText || Panel.t('下载并安装', 'Download and install'),
        onclick: function () { Panel.feature('version-update-install'); }
      }),
      prompt.force ? null : closeButton(prompt.secondaryText));
  };

  bridge.setVersionUpdateState = function (state) {
    state = state || {};
    var progress = typeof state.progressPercent === 'number' ? ' (' + state.progressPercent + '%)' : '';
    var version = Panel.$('version-state');
    if (version) {
      version.textContent = (state.message || '') + progress;
      return;
    }
    notice(Panel.t('版本升级', 'Version update'), (state.message || '') + progress, null, closeButton());
  };

  bridge.setBetaAccessFlow = function (payload) {
    payload = payload || {};
    notice(payload.title || Panel.t('测试资格', 'Beta access'), payload.message || payload.status || '', null, closeButton());
  };

  document.addEventListener('DOMContentLoaded', function () {
    window.BraleFenI18n.apply(Panel.lang);
  });
})();
