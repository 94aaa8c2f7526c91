// The feature panel's sections: each control posts the `feature` action MainForm.HandleFeatureMessage
// reads, and each SolveriaBridge function draws what the shell gives it (see the README).
(function () {
  'use strict';
  var P = window.Panel;
  var B = window.SolveriaBridge;
  var h = P.h;
  var $ = P.$;
  var t = P.t;

  function value(id) { return $(id).value.trim(); }
  function number(id) { return Number($(id).value) || 0; }
  function note(id, text, failed) {
    $(id).textContent = text || '';
    $(id).classList.toggle('error', !!failed);
  }
  function checkedValues(root) {
    return Array.prototype.map.call(root.querySelectorAll('input[type=checkbox]:checked'), function (box) { return box.value; });
  }
  function seconds(value) { return (Math.round((Number(value) || 0) * 100) / 100) + 's'; }

  // ---- Sections -------------------------------------------------------------------------------
  function showFeature(key) {
    P.key = String(key || '');
    var found = null;
    document.querySelectorAll('section[data-feature]').forEach(function (section) {
      section.hidden = section.dataset.feature !== P.key;
      if (!section.hidden) found = section;
    });
    $('unknown-feature').hidden = !!found;
    var title = found ? (P.en() ? found.dataset.titleEn : found.dataset.title) : '';
    $('title').textContent = P.t('演示云帆', 'Demo BraleFen') + (title ? ' · ' + title : '');
    document.title = $('title').textContent;
  }

  B.switchFeature = showFeature;
  P.onLang(function () { showFeature(P.key); });

  // ---- Font -----------------------------------------------------------------------------------
  var fontFields = ['zhTitle', 'zhBody', 'enTitle', 'enBody'];

  B.setFontScan = function (scan) {
    scan = scan || {};
    $('font-choices').replaceChildren.apply($('font-choices'), (scan.choices || []).map(function (choice) {
      return h('option', { value: choice.value || choice.name, label: (choice.displayName || choice.name) + (choice.count ? ' · ' + choice.count : '') });
    }));
    if (scan.theme) {
      fontFields.forEach(function (field) { $('font-' + field).value = scan.theme[field] || ''; });
    }
    var protectedFonts = checkedValues($('font-used'));
    $('font-used').replaceChildren.apply($('font-used'), (scan.used || []).map(function (name) {
      return h('label', { class: 'check' }, h('input', { type: 'checkbox', value: name, checked: protectedFonts.indexOf(name) >= 0 }), h('span', { text: name }));
    }));
    // A rescan after an apply keeps the apply's result; it clears only an earlier error.
    if (scan.error || $('font-note').classList.contains('error')) note('font-note', scan.error, !!scan.error);
  };

  B.setFontApplyBusy = function (busy) {
    $('font-apply').disabled = !!busy;
    if (busy) note('font-note', t('正在替换整份演示文稿的字体…', 'Replacing the fonts of the whole presentation…'));
  };

  B.setFontApplyResult = function (result) {
    result = result || {};
    $('font-apply').disabled = false;
    note('font-note', result.Success
      ? t('完成：标题 ' + result.TitleRuns + ' 段，正文 ' + result.BodyRuns + ' 段，替换 ' + result.ReplacedRuns + ' 段，保护 ' + result.ProtectedRuns + ' 段，失败 ' + result.FailedObjects + ' 个',
        'Done: ' + result.TitleRuns + ' title runs, ' + result.BodyRuns + ' body runs, ' + result.ReplacedRuns + ' replaced, ' + result.ProtectedRuns + ' protected, ' + result.FailedObjects + ' failed')
      : result.Error, !result.Success);
  };

  $('font-apply').addEventListener('click', function () {
    var message = { protectedFonts: checkedValues($('font-used')), nearestWeight: $('font-nearestWeight').checked };
    fontFields.forEach(function (field) { message[field] = value('font-' + field); });
    P.feature('font-apply', message);
  });

  // ---- Theme colours --------------------------------------------------------------------------
  var themeColors = {};

  function themeSlot(slot) {
    var row = h('div', { class: 'slot', 'data-key': slot.key });
    var picker = h('input', { type: 'color', value: slot.color });
    var hex = h('input', { value: slot.color, maxLength: 7 });
    var setColor = function (color) {
      color = color.toUpperCase();
      picker.value = color;
      hex.value = color;
      row.classList.toggle('changed', color !== themeColors[slot.key]);
    };
    row.setColor = setColor;
    picker.addEventListener('input', function () { setColor(picker.value); });
    hex.addEventListener('change', function () {
      if (/^#[0-9a-f]{6}$/i.test(hex.value.trim())) setColor(hex.value.trim());
    });
    row.append(picker, h('span', { class: 'label', text: slot.label }), hex,
      h('button', { text: t('吸管', 'Pick'), onclick: function () { P.feature('theme-pick', { slotKey: slot.key }); } }));
    row.value = function () { return hex.value.toUpperCase(); };
    return row;
  }

  B.setThemeState = function (state) {
    state = state || {};
    themeColors = {};
    $('theme-slots').replaceChildren.apply($('theme-slots'), (state.slots || []).map(function (slot) {
      slot.color = String(slot.color || '#000000').toUpperCase();
      themeColors[slot.key] = slot.color;
      return themeSlot(slot);
    }));
    if (state.error || $('theme-note').classList.contains('error')) note('theme-note', state.error, !!state.error);
  };

  B.setThemeApplyResult = function (result) { note('theme-note', (result || {}).message); };
  B.setThemePickState = function (state) { note('theme-note', (state || {}).message); };
  B.setThemePicked = function (picked) {
    var row = document.querySelector('.slot[data-key="' + (picked || {}).slotKey + '"]');
    if (row) row.setColor(picked.color);
    note('theme-note', '');
  };

  $('theme-apply').addEventListener('click', function () {
    var colors = {};
    document.querySelectorAll('#theme-slots .slot.changed').forEach(function (row) { colors[row.dataset.key] = row.value(); });
    P.feature('theme-apply', {
      colors: colors,
      replaceSameRgb: $('theme-replaceSameRgb').checked,
      unifyPresentation: $('theme-unifyPresentation').checked,
      deleteUnusedMasters: $('theme-deleteUnusedMasters').checked
    });
  });

  // ---- Animation timeline ---------------------------------------------------------------------
  var timeline = { Items: [] };
  var checkedEffects = {};

  function triggerSelect(item) {
    var select = h('select', {},
      h('option', { value: 1, text: t('单击时', 'On click') }),
      h('option', { value: 2, text: t('与上一动画同时', 'With previous') }),
      h('option', { value: 3, text: t('上一动画之后', 'After previous') }));
    select.value = String(item.Trigger || 1);
    return select;
  }

  function effectRow(item, index, total) {
    var trigger = triggerSelect(item);
    var delay = h('input', { class: 'delay', type: 'number', min: 0, step: 0.1, value: item.Delay });
    var duration = h('input', { class: 'duration', type: 'number', min: 0.01, step: 0.1, value: item.Duration });
    var update = function () {
      P.feature('timeline-update-effect', { effectIndex: item.EffectIndex, trigger: Number(trigger.value), delay: Number(delay.value) || 0, duration: Number(duration.value) || 0 });
    };
    [trigger, delay, duration].forEach(function (control) { control.addEventListener('change', update); });
    var span = Math.max(Number(timeline.TotalDuration) || 0, 0.01);
    var bar = h('div');
    bar.style.left = (100 * (Number(item.DisplayStart) || 0) / span) + '%';
    bar.style.width = (100 * ((Number(item.DisplayEnd) || 0) - (Number(item.DisplayStart) || 0)) / span) + '%';
    var reorder = function (target) { P.feature('timeline-reorder-effect', { effectIndex: item.EffectIndex, targetIndex: target }); checkedEffects = {}; B.setAnimationTimelineState(timeline); };
    return h('div', { class: 'effect' + (item.IsExit ? ' exit' : '') },
      h('input', { type: 'checkbox', checked: !!checkedEffects[item.EffectIndex], onchange: function (event) { checkedEffects[item.EffectIndex] = event.target.checked; } }),
      h('span', { class: 'muted', text: item.EffectIndex }),
      h('input', { class: 'name', value: item.ShapeName || '', title: t('对象名称', 'Object name'), onchange: function (event) {
        P.feature('timeline-rename-shape', { shapeId: item.ShapeId, name: event.target.value.trim() });
      } }),
      h('span', { class: 'kind grow', text: item.EffectName || item.Category || '', title: t('单击在 PPT 中选中对象', 'Click to select the object'), onclick: function () {
        P.feature('timeline-select-shape', { shapeId: item.ShapeId });
      } }),
      trigger, delay, duration,
      h('div', { class: 'track' }, bar),
      h('span', {},
        h('button', { text: '▲', title: t('上移', 'Earlier'), disabled: index === 0, onclick: function () { reorder(item.EffectIndex - 1); } }),
        h('button', { text: '▼', title: t('下移', 'Later'), disabled: index === total - 1, onclick: function () { reorder(item.EffectIndex + 1); } }),
        h('button', { text: '▶', title: t('预览', 'Preview'), onclick: function () { P.feature('timeline-preview-effect', { effectIndex: item.EffectIndex }); } })));
  }

  B.setAnimationTimelineState = function (state) {
    timeline = state || { Items: [] };
    var items = timeline.Items || [];
    var present = {};
    items.forEach(function (item) { present[item.EffectIndex] = !!checkedEffects[item.EffectIndex]; });
    checkedEffects = present;
    $('timeline-info').textContent = timeline.Success
      ? t('第 ' + timeline.SlideNumber + ' 页 ' + (timeline.SlideName || '') + ' · ' + items.length + ' 个动画 · 总时长 ', 'Slide ' + timeline.SlideNumber + ' ' + (timeline.SlideName || '') + ' · ' + items.length + ' animations · total ') + seconds(timeline.TotalDuration) +
        (timeline.HasAnimationClipboard ? t(' · 已复制 ' + timeline.AnimationClipboardEffectCount + ' 个动画', ' · ' + timeline.AnimationClipboardEffectCount + ' copied') : '')
      : '';
    note('timeline-note', timeline.Success ? '' : timeline.Error, !timeline.Success);
    $('timeline-list').replaceChildren.apply($('timeline-list'), items.map(function (item, index) { return effectRow(item, index, items.length); }));
  };

  B.applyAnimationTimelineMutation = function (mutation) {
    mutation = mutation || {};
    if (mutation.success && mutation.state) {
      B.setAnimationTimelineState(mutation.state);
    } else if (!mutation.success && !mutation.quiet) {
      note('timeline-note', mutation.error, true);
    }
  };

  function commandResult(noteId, refreshAction) {
    return function (result) {
      result = result || {};
      note(noteId, result.success ? result.message : result.error, !result.success);
      if (result.success && result.refreshAfterMilliseconds > 0) {
        setTimeout(function () { P.feature(refreshAction); }, result.refreshAfterMilliseconds);
      }
    };
  }

  B.setAnimationTimelineCommandResult = commandResult('timeline-note', 'timeline-refresh');
  B.setAnimationTimelineLayerCommandResult = commandResult('layer-note', 'timeline-layer-refresh');

  function checkedEffectItems() {
    return (timeline.Items || []).filter(function (item) { return checkedEffects[item.EffectIndex]; });
  }

  function effectSelection() {
    var items = checkedEffectItems();
    var shapeIds = [];
    items.forEach(function (item) { if (shapeIds.indexOf(item.ShapeId) < 0) shapeIds.push(item.ShapeId); });
    return { effectIndices: items.map(function (item) { return item.EffectIndex; }), shapeIds: shapeIds };
  }

  document.querySelectorAll('[data-arrange]').forEach(function (button) {
    button.addEventListener('click', function () {
      P.feature('timeline-arrange', { mode: button.dataset.arrange, effectIndices: effectSelection().effectIndices });
    });
  });
  document.querySelectorAll('[data-selection]').forEach(function (button) {
    button.addEventListener('click', function () {
      P.feature(button.dataset.selection, effectSelection());
      // The copied rows are no paste target: the paste goes to what is selected next; after a delete
      // (and a move) the ticked numbers belong to other effects.
      if (/^timeline-(copy|delete)$/.test(button.dataset.selection)) { checkedEffects = {}; B.setAnimationTimelineState(timeline); }
    });
  });
  $('timeline-select-shapes').addEventListener('click', function () {
    P.feature('timeline-select-shapes', { shapeIds: effectSelection().shapeIds });
  });
  // Scales the checked effects' times about the earliest start.
  $('timeline-transform').addEventListener('click', function () {
    var items = checkedEffectItems();
    var factor = number('timeline-scale') / 100;
    var start = Math.min.apply(null, items.map(function (item) { return Number(item.DisplayStart) || 0; }));
    P.feature('timeline-transform', {
      items: items.map(function (item) {
        return { effectIndex: item.EffectIndex, displayStart: start + (((Number(item.DisplayStart) || 0) - start) * factor), duration: (Number(item.Duration) || 0) * factor };
      })
    });
  });

  // The selection pane.
  var layerState = { Items: [] };

  B.setAnimationTimelineLayerState = function (state) {
    layerState = state || { Items: [] };
    var items = layerState.Items || [];
    $('layer-info').textContent = layerState.Success
      ? t('第 ' + layerState.SlideNumber + ' 页 · ' + layerState.TotalShapeCount + ' 个对象', 'Slide ' + layerState.SlideNumber + ' · ' + layerState.TotalShapeCount + ' objects') + (layerState.Truncated ? ' …' : '')
      : '';
    note('layer-note', layerState.Success ? '' : layerState.Error, !layerState.Success);
    $('layer-list').replaceChildren.apply($('layer-list'), items.map(function (item) {
      return h('label', { class: 'item' },
        h('input', { type: 'checkbox', value: item.ShapeId, checked: !!item.Selected }),
        h('span', { class: 'grow', text: item.Name }),
        h('span', { class: 'muted', text: (item.ShapeTypeName || '') + (item.HasAnimation ? ' · ' + t('动画 ', 'animations ') + item.AnimationCount : '') }));
    }));
  };

  B.applyAnimationTimelineLayerMutation = function (mutation) {
    mutation = mutation || {};
    if (mutation.Success && mutation.State) B.setAnimationTimelineLayerState(mutation.State);
    else note('layer-note', mutation.Error, !mutation.Success);
  };

  function checkedLayers() { return checkedValues($('layer-list')).map(Number); }

  $('timeline-layers').addEventListener('toggle', function () {
    if ($('timeline-layers').open) P.feature('timeline-layer-refresh');
  });
  $('layer-select').addEventListener('click', function () { P.feature('timeline-layer-select', { shapeIds: checkedLayers() }); });
  document.querySelectorAll('[data-layer]').forEach(function (button) {
    button.addEventListener('click', function () { P.feature('timeline-layer-reorder', { mode: button.dataset.layer, shapeIds: checkedLayers() }); });
  });
  $('layer-rename').addEventListener('click', function () {
    P.feature('timeline-layer-rename', { shapeIds: checkedLayers(), baseName: value('layer-baseName'), startNumber: number('layer-startNumber'), digits: number('layer-digits') });
  });

  // ---- Animation library ----------------------------------------------------------------------
  function presetLine(preset) {
    return [preset.Category, preset.TriggerName, seconds(preset.Duration), preset.IsExit ? t('退出', 'exit') : '']
      .filter(Boolean).join(' · ');
  }

  function applyPresetButton(preset) {
    return h('button', { text: t('应用', 'Apply'), onclick: function () {
      P.feature('animation-library-apply', { preset: preset, applyMode: $('library-mode').value });
    } });
  }

  B.setSavedAnimationLibraryState = function (state) {
    state = state || {};
    $('library-saved').replaceChildren.apply($('library-saved'), (state.Presets || []).map(function (preset) {
      return h('div', { class: 'item' },
        h('input', { type: 'checkbox', value: preset.Id, disabled: !!preset.IsBuiltIn }),
        h('div', { class: 'grow' },
          h('input', { value: preset.Name, disabled: !!preset.IsBuiltIn, onchange: function (event) {
            P.feature('animation-library-rename', { id: preset.Id, name: event.target.value.trim() });
          } }),
          h('div', { class: 'muted', text: presetLine(preset) })),
        applyPresetButton(preset));
    }));
    if (state.Error) note('library-note', state.Error, true);
  };

  B.applySavedAnimationLibraryMutation = function (mutation) {
    mutation = mutation || {};
    if (mutation.State && mutation.State.Success) B.setSavedAnimationLibraryState(mutation.State);
    note('library-note', mutation.Success ? mutation.Message : mutation.Error, !mutation.Success);
  };

  B.setDocumentAnimationLibraryState = function (state) {
    state = state || {};
    $('library-info').textContent = state.Success
      ? t('从 ' + state.ScannedPresentationCount + ' 个文件读取 ' + state.TotalEffects + ' 个动画，' + state.DuplicateGroupCount + ' 组重复',
        state.TotalEffects + ' animations from ' + state.ScannedPresentationCount + ' files, ' + state.DuplicateGroupCount + ' duplicate groups')
      : '';
    if (!state.Success) note('library-note', state.Error, true);
    $('library-document').replaceChildren.apply($('library-document'), (state.Items || []).map(function (preset) {
      return h('div', { class: 'item' },
        h('div', { class: 'grow' }, h('div', { text: preset.Name }), h('div', { class: 'muted', text: presetLine(preset) + ' · ×' + preset.UsageCount })),
        h('button', { text: t('保存', 'Save'), onclick: function () { P.feature('animation-library-save', { preset: preset }); } }),
        applyPresetButton(preset));
    }));
  };

  B.setAnimationLibraryStatus = function (status) {
    status = status || {};
    note('library-note', status.message, !status.success);
  };

  $('library-delete').addEventListener('click', function () {
    P.feature('animation-library-delete', { ids: checkedValues($('library-saved')) });
  });

  // ---- OCR and background removal (their state comes with setUiState) -------------------------
  function progress(id, done, total) {
    $(id).style.width = total > 0 ? Math.min(100, 100 * done / total) + '%' : '0';
  }

  $('ocr-start').addEventListener('click', function () {
    P.feature('ocr-start', { scope: document.querySelector('input[name=ocr-scope]:checked').value });
  });

  P.onUi(function (ui) {
    var ocr = ui.ocr;
    if (ocr) {
      $('ocr-start').disabled = !!ocr.busy;
      progress('ocr-progress', ocr.processedImages, ocr.totalImages);
      note('ocr-note', [ocr.status,
        ocr.totalImages ? t('成功 ' + ocr.successImages + ' 张，失败 ' + ocr.failedImages + ' 张', ocr.successImages + ' done, ' + ocr.failedImages + ' failed') : '',
        ocr.configured ? '' : t('图文提取服务未配置', 'The text service is not set up'),
        ocr.lastError].filter(Boolean).join(' · '), !!ocr.lastError || !ocr.configured);
      $('ocr-failures').hidden = !(ocr.failures || []).length;
      $('ocr-failures').replaceChildren.apply($('ocr-failures'), (ocr.failures || []).map(function (failure) { return h('div', { text: failure }); }));
    }
    var background = ui.backgroundRemoval;
    if (background) {
      $('background-start').disabled = !!background.busy || !!background.authorizationInProgress;
      progress('background-progress', background.processed, background.total);
      note('background-note', [background.status,
        background.inserted ? t('已插入 ' + background.inserted + ' 张', background.inserted + ' inserted') : '',
        typeof background.remainingToday === 'number' ? t('今日剩余 ' + background.remainingToday + ' 次', background.remainingToday + ' left today') : '',
        background.lastError && background.lastError !== background.status ? background.lastError : ''].filter(Boolean).join(' · '), !!background.lastError);
    }
  });

  // ---- Image effects --------------------------------------------------------------------------
  var maskLayers = [];
  var imageSource = '';
  var previewTimer = 0;
  var layerFields = [
    ['startX', '起点 X', 'Start X'], ['startY', '起点 Y', 'Start Y'], ['endX', '终点 X', 'End X'], ['endY', '终点 Y', 'End Y'],
    ['startOpacity', '起点不透明度', 'Start opacity'], ['endOpacity', '终点不透明度', 'End opacity']
  ];

  function requestPreview() {
    clearTimeout(previewTimer);
    previewTimer = setTimeout(function () { P.feature('image-effects-preview', { maskLayers: maskLayers }); }, 200);
  }

  function drawMaskLayers() {
    $('image-layers').replaceChildren.apply($('image-layers'), maskLayers.map(function (layer, index) {
      return h('div', { class: 'mask' },
        h('div', { class: 'item' },
          h('input', { type: 'checkbox', checked: layer.enabled, onchange: function (event) { layer.enabled = event.target.checked; requestPreview(); } }),
          h('span', { class: 'grow', text: t('渐隐 ', 'Fade ') + (index + 1) }),
          h('button', { text: t('删除', 'Delete'), onclick: function () { maskLayers.splice(index, 1); drawMaskLayers(); requestPreview(); } })),
        layerFields.map(function (field) {
          var shown = h('span', { class: 'muted', text: Math.round(layer[field[0]]) });
          return h('label', {}, h('span', { text: t(field[1], field[2]) }),
            h('input', { type: 'range', min: 0, max: 100, value: layer[field[0]], oninput: function (event) {
              layer[field[0]] = Number(event.target.value);
              shown.textContent = event.target.value;
              requestPreview();
            } }), shown);
        }));
    }));
  }

  $('image-add-layer').addEventListener('click', function () {
    maskLayers.push({ id: 'mask-' + Date.now(), type: 'linear', enabled: true, startX: 15, startY: 50, endX: 85, endY: 50, startOpacity: 0, endOpacity: 100 });
    drawMaskLayers();
    requestPreview();
  });

  B.setImageEffectsState = function (state) {
    state = state || {};
    if (state.sourceFileUri !== imageSource) {
      // A newly loaded picture brings its own mask layers.
      imageSource = state.sourceFileUri;
      maskLayers = ((state.parameters || {}).maskLayers || []).filter(function (layer) { return layer.type === 'linear'; }).map(function (layer) {
        return { id: layer.id, type: 'linear', enabled: layer.enabled, startX: layer.startX, startY: layer.startY, endX: layer.endX, endY: layer.endY, startOpacity: layer.startOpacity, endOpacity: layer.endOpacity };
      });
      drawMaskLayers();
    }
    var shown = state.previewFileUri || state.sourceFileUri;
    $('image-preview').hidden = !state.loaded || !shown;
    $('image-empty').hidden = !!state.loaded && !!shown;
    if (shown) $('image-preview').src = P.fileUrl(shown) + '?v=' + Date.now();
    $('image-info').textContent = state.loaded ? (state.sourceName || '') + ' · ' + state.width + '×' + state.height : '';
    $('image-apply').disabled = !state.loaded || !!state.busy;
    var quota = typeof state.backgroundRemovalRemainingToday === 'number'
      ? t(' · 今日扣图剩余 ' + state.backgroundRemovalRemainingToday + ' 次', ' · ' + state.backgroundRemovalRemainingToday + ' cut-outs left today')
      : '';
    note('image-note', (state.lastError || state.status || '') + quota, !!state.lastError);
  };

  // ---- Similar select and the selection tools -------------------------------------------------
  document.querySelectorAll('[data-similar]').forEach(function (button) {
    button.addEventListener('click', function () { P.feature('similar-select', { mode: button.dataset.similar }); });
  });
  document.querySelectorAll('[data-split]').forEach(function (button) {
    button.addEventListener('click', function () { P.feature('split-text', { mode: button.dataset.split }); });
  });

  // ---- Dreamina -------------------------------------------------------------------------------
  B.setDreaminaState = function (state) {
    state = state || {};
    $('dreamina-info').textContent = [
      state.installed ? (state.version || t('已安装', 'installed')) : t('未找到即梦工具', 'Dreamina tool not found'),
      state.connected ? t('已连接', 'connected') : '',
      state.authorized ? t('已登录', 'logged in') + (state.vipLevel ? ' ' + state.vipLevel : '') : t('未登录', 'not logged in'),
      state.creditSummary, state.status, state.lastError].filter(Boolean).join(' · ');
    $('dreamina-login').disabled = !state.installed || !!state.authorized;
    $('dreamina-login-code').textContent = state.loginUserCode
      ? t('在 ' + state.loginVerificationUri + ' 输入代码 ' + state.loginUserCode, 'Enter code ' + state.loginUserCode + ' at ' + state.loginVerificationUri)
      : '';
    $('dreamina-submit').disabled = !state.installed;
    $('dreamina-source').textContent = state.inputSourceLabel ? t('参考图：', 'Reference: ') + state.inputSourceLabel : '';
    $('dreamina-tasks').replaceChildren.apply($('dreamina-tasks'), (state.tasks || []).map(function (task) {
      var images = (task.resultImages && task.resultImages.length ? task.resultImages : [task.resultImage]).filter(Boolean);
      return h('div', { class: 'task' },
        h('div', { class: 'item' },
          h('span', { class: 'grow', text: task.title || task.prompt, title: task.prompt }),
          task.canCancel ? h('button', { text: t('取消', 'Cancel'), onclick: function () { P.feature('dreamina-cancel', { taskId: task.id }); } }) : null),
        h('div', { class: 'muted', text: [task.status || task.phase, task.mode, task.ratio, task.resolution, task.model, task.sourceLabel].filter(Boolean).join(' · ') }),
        h('div', {}, images.map(function (image) { return h('img', { src: P.fileUrl(image), alt: '' }); })));
    }));
  };

  $('dreamina-submit').addEventListener('click', function () {
    P.feature('dreamina-submit', {
      prompts: $('dreamina-prompts').value.split('\n').map(function (line) { return line.trim(); }).filter(Boolean),
      mode: $('dreamina-mode').value,
      ratio: $('dreamina-ratio').value,
      resolution: $('dreamina-resolution').value,
      model: value('dreamina-model'),
      generateNum: number('dreamina-generateNum'),
      duration: number('dreamina-duration')
    });
  });

  // ---- Start ----------------------------------------------------------------------------------
  document.addEventListener('DOMContentLoaded', function () {
    try {
      P.bindActions(document);
      P.bindWindowBar($('bar'), { minimize: { type: 'feature-window-minimize' }, close: { type: 'feature-window-close' } }, true);
      showFeature(P.query.get('feature'));
      requestAnimationFrame(function () { P.send({ type: 'ui-shell-rendered' }); });
    } catch (error) {
      P.send({ type: 'ui-shell-failed' });
      throw error;
    }
  });
})();
