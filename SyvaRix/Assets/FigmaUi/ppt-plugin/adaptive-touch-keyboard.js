// The adaptive touch keyboard's controls. Every key posts
// {type:'feature', key:'adaptiveTouchKeyboard', action:'adaptive-touch-command', command, value, value2, text}
// (MainForm.HandleFeatureMessage -> ExecuteAdaptiveTouchCommandFromLan). Without chrome.webview (the
// page served to a phone) the same object goes by POST to api/command, and api/state is polled for
// the keyboard's state (AdaptiveTouchKeyboardState); in the shell's panel it comes with setUiState's adaptiveTouchState.
(function () {
  'use strict';
  var P = window.Panel;
  var $ = P.$;
  var h = P.h;
  var t = P.t;
  var themeSlots = [
    [1, '深色 1', '#000000'], [2, '浅色 1', '#FFFFFF'], [3, '深色 2', '#44546A'], [4, '浅色 2', '#E7E6E6'], [5, '着色 1', '#4472C4'],
    [6, '着色 2', '#ED7D31'], [7, '着色 3', '#A5A5A5'], [8, '着色 4', '#FFC000'], [9, '着色 5', '#5B9BD5'], [10, '着色 6', '#70AD47']
  ].map(function (slot) { return { index: slot[0], label: slot[1], hex: slot[2] }; });
  var keyboardState = null;

  P.key = 'adaptiveTouchKeyboard';

  function command(name, value, value2, text) {
    P.feature('adaptive-touch-command', { command: name, value: value || 0, value2: value2 || 0, text: text || '' });
  }

  // ---- Over the LAN (no WebView2 host) --------------------------------------------------------
  function showReply(reply) {
    var text = typeof reply === 'string' ? reply : reply && (reply.message || reply.status || reply.error);
    if (text) $('status').textContent = text;
  }

  function startLan() {
    P.fallbackSend = function (message) {
      fetch('api/command', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(message) })
        .then(function (response) { return response.text(); })
        .then(function (text) {
          try { showReply(JSON.parse(text)); } catch (error) { showReply(text); }
        })
        .catch(function () { $('status').textContent = t('无法连接到电脑', 'Cannot reach the computer'); });
    };
    $('wheel-switch').hidden = true;
    document.querySelectorAll('[data-window]').forEach(function (button) { button.hidden = true; });
    var poll = function () {
      fetch('api/state', { cache: 'no-store' })
        .then(function (response) { return response.ok ? response.json() : null; })
        .then(function (state) { if (state) drawState(state); })
        .catch(function () { })
        .then(function () { setTimeout(poll, 1000); });
    };
    poll();
  }

  // ---- State ----------------------------------------------------------------------------------
  function drawState(state) {
    keyboardState = state;
    $('state-context').textContent = [state.contextLabel,
      state.slideCount ? t('第 ' + state.slideIndex + '/' + state.slideCount + ' 页', 'Slide ' + state.slideIndex + '/' + state.slideCount) : '',
      state.zoomPercent ? state.zoomPercent + '%' : '',
      state.selectionCount ? t('选中 ' + state.selectionCount + ' 个', state.selectionCount + ' selected') : ''].filter(Boolean).join(' · ');
    $('state-detail').textContent = state.detail || '';
    $('state-ring').textContent = state.ringLabel || t('圆环', 'Ring');
    if (state.objectMove && state.objectMove.isKnown) placeDot(state.objectMove.x, state.objectMove.y);
    drawColors(state.colorWheelEnabled !== false, state.themeColors && state.themeColors.length ? state.themeColors : null);
  }

  function drawColors(enabled, colors) {
    $('colors').hidden = !enabled;
    $('wheel-enabled').checked = enabled;
    $('swatches').replaceChildren.apply($('swatches'), (colors || themeSlots).slice(0, 10).map(function (slot) {
      var button = h('button', { title: slot.label, onclick: function () { command('applyThemeColor', slot.index); } });
      button.style.background = slot.hex;
      return button;
    }));
  }

  P.onUi(function (ui) {
    if (ui.adaptiveTouchState) drawState(ui.adaptiveTouchState);
    if (!keyboardState) drawColors(!ui.settings || ui.settings.adaptiveTouchColorWheel !== false, null);
    // The phone's way in: the LAN address, its QR code and the devices connected.
    var lan = ui.adaptiveTouchLan;
    $('lan').hidden = !(lan && lan.running);
    if (!lan || !lan.running) return;
    $('lan-qr').src = lan.qrDataUrl || '';
    $('lan-address').textContent = lan.address || '';
    $('lan-devices').textContent = t('已连接设备 ', 'Devices connected ') + (lan.connectedDevices || 0);
  });

  // ---- Controls -------------------------------------------------------------------------------

  function placeDot(x, y) {
    $('pad-dot').style.left = (100 * x) + '%';
    $('pad-dot').style.top = (100 * y) + '%';
  }

  // A pointer gesture on an element: begin, throttled moves with the pointer's place (0..1), end.
  function bindGesture(element, begin, move, end) {
    var active = false;
    var pending = null;
    var at = function (event) {
      var box = element.getBoundingClientRect();
      return [Math.min(1, Math.max(0, (event.clientX - box.left) / box.width)), Math.min(1, Math.max(0, (event.clientY - box.top) / box.height))];
    };
    element.addEventListener('pointerdown', function (event) {
      active = true;
      element.setPointerCapture(event.pointerId);
      if (begin) begin();
      move(at(event));
    });
    element.addEventListener('pointermove', function (event) {
      if (!active) return;
      if (!pending) {
        requestAnimationFrame(function () {
          if (active && pending) move(pending);
          pending = null;
        });
      }
      pending = at(event);
    });
    var stop = function () {
      if (!active) return;
      active = false;
      pending = null;
      if (end) end();
    };
    element.addEventListener('pointerup', stop);
    element.addEventListener('pointercancel', stop);
  }

  // The wheel: hue by angle (red to the right, clockwise), white toward the centre.
  function wheelColor(point) {
    var dx = point[0] - 0.5;
    var dy = point[1] - 0.5;
    var hue = ((Math.atan2(dy, dx) * 180 / Math.PI) + 360) % 360;
    var saturation = Math.min(1, Math.sqrt((dx * dx) + (dy * dy)) / 0.5);
    var channel = function (n) {
      var k = (n + (hue / 60)) % 6;
      var pure = 1 - Math.max(0, Math.min(k, 4 - k, 1));
      return Math.round(255 * (1 - (saturation * (1 - pure))));
    };
    return (channel(5) << 16) | (channel(3) << 8) | channel(1);
  }

  document.addEventListener('DOMContentLoaded', function () {
    document.querySelectorAll('[data-command]').forEach(function (button) {
      button.addEventListener('click', function () { command(button.dataset.command, Number(button.dataset.value) || 0); });
    });
    $('text-send').addEventListener('click', function () {
      if ($('text-input').value) command('inputText', 0, 0, $('text-input').value);
      $('text-input').value = '';
    });
    $('wheel-enabled').addEventListener('change', function () {
      P.feature('adaptive-touch-color-wheel', { enabled: $('wheel-enabled').checked });
    });
    bindGesture($('pad'), function () { command('moveBegin'); }, function (point) {
      placeDot(point[0], point[1]);
      command('moveObject', point[0], point[1]);
    }, function () { command('moveEnd'); });
    var lastColor = -1;
    bindGesture($('wheel'), null, function (point) { lastColor = wheelColor(point); }, function () {
      if (lastColor >= 0) command('applyColor', lastColor);
    });
    P.bindTabs('show');
    drawColors(true, null);
    if (P.hasWebView) {
      P.bindWindowBar($('bar'), { minimize: { type: 'feature-window-minimize' }, close: { type: 'feature-window-close' } }, true);
      requestAnimationFrame(function () { P.send({ type: 'ui-shell-rendered' }); });
    } else {
      startLan();
    }
  });
})();
