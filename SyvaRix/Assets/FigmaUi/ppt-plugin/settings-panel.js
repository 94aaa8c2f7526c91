// The settings window's controls: `ui-setting` switches, `ui-action` features (the catalog's ids),
// and the `feature` actions for shortcuts, account, version update and the window. Its state comes
// with setUiState (settings, account, status).
(function () {
  'use strict';
  var P = window.Panel;
  var $ = P.$;
  var h = P.h;
  var t = P.t;
  var modules = [
    ['fontReplace', '字体替换', 'Replace Fonts'], ['themeReplace', '主题色替换', 'Theme Colors'],
    ['similarSelect', '相似选中', 'Similar Select'], ['swapObjects', '对象置换', 'Swap Objects'],
    ['splitParagraphs', '段落拆分', 'Split Paragraphs'],
    ['uniformSize', '统一大小', 'Same Size'], ['cropExtra', '裁剪多余', 'Crop to Slide'],
    ['snapshot', '页面快照', 'Slide Snapshot'], ['imageTextExtract', '图文提取', 'Extract Text'],
    ['backgroundRemoval', '通用扣图', 'Remove Background'], ['imageEffects', '图片处理', 'Image Tools'],
    ['animationTimeline', '动画时间轴', 'Animation Timeline'],
    ['dreamina', '即梦创作', 'Dreamina'], ['adaptiveTouchKeyboard', '自适应触控键盘', 'Touch Keyboard'],
    ['materialExpress', '素材快递', 'Material Express']
  ];
  var recordingId = null;

  P.key = 'settings';


  function drawModules() {
    $('modules').replaceChildren.apply($('modules'), modules.map(function (module) {
      var run = function (event, button) {
        event.preventDefault();
        P.send({ type: 'ui-action', action: module[0], ctrlKey: event.ctrlKey, button: button });
      };
      return h('button', {
        text: t(module[1], module[2]),
        onclick: function (event) { run(event, 'left'); },
        oncontextmenu: function (event) { run(event, 'right'); }
      });
    }));
  }

  function drawShortcuts(settings) {
    var list = settings.shortcuts || [];
    recordingId = settings.recordingShortcutId || null;
    var rows = [];
    var category = null;
    list.forEach(function (shortcut) {
      if (shortcut.category !== category) {
        category = shortcut.category;
        rows.push(h('div', { class: 'category', text: category || '—' }));
      }
      var recording = shortcut.id === recordingId;
      rows.push(h('div', { class: 'shortcut' },
        h('input', { type: 'checkbox', checked: shortcut.enabled !== false, title: t('启用', 'On'), onchange: function (event) {
          P.feature('shortcut-enabled', { shortcutId: shortcut.id, enabled: event.target.checked });
        } }),
        h('span', { text: shortcut.name || shortcut.id }),
        h('button', { class: 'key' + (recording ? ' on' : ''), text: recording ? t('请按下新按键…', 'Press the new keys…') : (shortcut.keyText || t('未设置', 'None')), onclick: function () {
          P.feature('shortcut-record-start', { shortcutId: shortcut.id });
        } }),
        recording
          ? h('button', { text: t('取消', 'Cancel'), onclick: function () { P.feature('shortcut-record-cancel'); } })
          : h('button', { text: t('恢复默认', 'Default'), onclick: function () { P.feature('shortcut-reset', { shortcutId: shortcut.id }); } })));
    });
    $('shortcut-list').replaceChildren.apply($('shortcut-list'), rows);
    if (recordingId && document.activeElement) document.activeElement.blur();
  }

  function drawAccount(account) {
    var lines = account.signedIn
      ? [[t('账号', 'Account'), account.userName || account.email], [t('邮箱', 'Email'), account.email], [t('权益', 'Plan'), account.entitlement],
        [t('测试资格', 'Beta access'), [account.betaAccessStatus, account.betaAccessMessage].filter(Boolean).join(' · ')], [t('同步', 'Synced'), account.lastSync]]
      : [[t('账号', 'Account'), t('未登录', 'Not signed in')]];
    $('account-info').replaceChildren.apply($('account-info'), lines.filter(function (line) { return line[1]; }).map(function (line) {
      return h('div', { class: 'row' }, h('span', { class: 'muted', text: line[0] }), h('span', { text: line[1] }));
    }));
    $('account-login').hidden = !!account.signedIn;
    $('account-login').disabled = account.loginAvailable === false;
    $('account-logout').hidden = !account.signedIn;
    $('version-current').textContent = account.versionText || t('当前版本：', 'Version: ') + (P.query.get('version') || '');
  }

  P.onUi(function (ui) {
    var settings = ui.settings || {};
    document.querySelectorAll('[data-setting]').forEach(function (box) { box.checked = !!settings[box.dataset.setting]; });
    $('general-host').textContent = [ui.host, ui.paused ? t('插件已暂停', 'Paused') : ''].filter(Boolean).join(' · ');
    drawShortcuts(settings);
    drawAccount(ui.account || {});
  });

  P.onLang(function () {
    drawModules();
    drawShortcuts((P.ui || {}).settings || {});
    drawAccount((P.ui || {}).account || {});
  });

  var setVersionUpdateState = window.SolveriaBridge.setVersionUpdateState;
  window.SolveriaBridge.setVersionUpdateState = function (state) {
    setVersionUpdateState(state);
    $('version-install').hidden = !state || state.phase !== 'available';
  };

  // While a shortcut records, the next key (not a lone modifier) goes to the shell; Esc cancels.
  document.addEventListener('keydown', function (event) {
    if (!recordingId || event.target.tagName === 'INPUT') return;
    event.preventDefault();
    if (event.keyCode === 27) {
      P.feature('shortcut-record-cancel');
    } else if ([16, 17, 18, 91, 92].indexOf(event.keyCode) < 0) {
      P.feature('shortcut-record-key', { keyCode: event.keyCode, ctrlKey: event.ctrlKey, altKey: event.altKey, shiftKey: event.shiftKey });
    }
  });

  document.addEventListener('DOMContentLoaded', function () {
    P.bindActions(document);
    P.bindWindowBar($('bar'), {
      minimize: { type: 'feature', key: 'settings', action: 'settings-minimize' },
      close: { type: 'feature', key: 'settings', action: 'settings-close' }
    }, false);
    document.querySelectorAll('[data-setting]').forEach(function (box) {
      box.addEventListener('change', function () { P.send({ type: 'ui-setting', key: box.dataset.setting, value: box.checked }); });
    });
    $('invite-redeem').addEventListener('click', function () {
      var code = $('invite-code').value.trim();
      if (code) P.feature('account-redeem-invite', { code: code });
    });
    P.bindTabs('general');
    drawModules();
    drawShortcuts({});
    drawAccount({});
  });
})();
