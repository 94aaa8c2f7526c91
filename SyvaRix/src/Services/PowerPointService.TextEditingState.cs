/*
 * Reports whether PowerPoint is editing text or has a shape selection, and brings the application
 * window to the front. GetTextEditingState reads the active window's selection type and caches the
 * answer with a timestamp. Within the cache lifetime, calls that do not force a probe return the
 * cached value, unless it is Unknown. When PowerPoint cannot be read, the answer falls back to
 * whether a foreground caret exists, which yields only Editing or Unknown.
 */
using System;
using SyvaRix.Utilities;
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
	public bool ActivateApplicationWindow() { 
		try {
					if (!Connect(false)) {
						return false;
					}

					dynamic app = Application;
					if (app == null) {
						return false;
					}

					try {
						if (Convert.ToInt32(app.WindowState) == 2) {
							app.WindowState = 1;
						}
					} catch {
						// Ignore restore failures; Activate may still succeed.
					}

					dynamic activeWindow = app.ActiveWindow;
					if (activeWindow == null) {
						return false;
					}

					activeWindow.Activate();
					return true;
				} catch {
					return false;
				}
	}

	public bool IsTextEditing() {
		// Always forces a fresh probe. Unknown counts as editing here, because only NotEditing
		// returns false.
		return GetTextEditingState(true) != TextEditingState.NotEditing;
	}

	public TextEditingState GetTextEditingState(bool forceProbe = false) {
		DateTime nowUtc = DateTime.UtcNow;
		if (!forceProbe && _lastTextEditingState != TextEditingState.Unknown && nowUtc - _lastTextEditingProbeUtc < TextEditingProbeCacheTtl) {
			return _lastTextEditingState;
		}

		try {
					if (!Connect(false)) {
						// The early-return fallbacks are not cached, so the next call probes
						// again. Only the exception path caches its fallback.
						return GetCaretFallbackState(cache: false);
					}

					var activeWindow = Application.ActiveWindow;
					if (activeWindow == null) {
						return GetCaretFallbackState(cache: false);
					}

					dynamic selection = activeWindow.Selection;
					if (selection == null) {
						return GetCaretFallbackState(cache: false);
					}

					int selectionType = selection.Type;
					// Any selection type other than text, including shapes or no selection, is
					// cached as NotEditing.
					return CacheTextEditingState(selectionType == ppSelectionText ? TextEditingState.Editing : TextEditingState.NotEditing);
				} catch {
					return GetCaretFallbackState(cache: true);
				}
	}

	private TextEditingState GetCaretFallbackState(bool cache) {
		TextEditingState state = Win32.HasForegroundCaret(HostKind, false) ? TextEditingState.Editing : TextEditingState.Unknown;
		return cache ? CacheTextEditingState(state) : state;
	}

	private TextEditingState CacheTextEditingState(TextEditingState state) {
		_lastTextEditingState = state;
		_lastTextEditingProbeUtc = DateTime.UtcNow;
		return state;
	}

	public bool HasShapeSelection() {
		try {
					if (!Connect(false)) {
						return false;
					}

					int selectionType = Application.ActiveWindow.Selection.Type;
					// A text selection inside a shape returns false here; only the shapes
					// selection type returns true.
					return selectionType == ppSelectionShapes;
				} catch {
					return false;
				}
	}
}
