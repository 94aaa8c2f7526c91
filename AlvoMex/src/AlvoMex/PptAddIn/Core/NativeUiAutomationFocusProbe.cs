/*
 * Asks Windows UI Automation whether the element with keyboard focus is a control that accepts
 * typed input. A single cached request fetches the focused element with a fixed set of properties.
 * The result is false unless that element belongs to the foreground window's process. The
 * remaining properties are then reduced to plain values and handed to ShortcutHostWindowPolicy,
 * which makes the decision in one of two ways chosen by the caller. Every COM object created along
 * the way is released before returning.
 */
using System;
using System.Runtime.InteropServices;
using AlvoMex.PptAddIn.Native;

namespace AlvoMex.PptAddIn.Core
{
    internal sealed class NativeUiAutomationFocusProbe
    {
        /// <summary>
        /// Applied to both the connection and transaction timeouts, so a hung target application
        /// limits each UI Automation call instead of blocking this thread.
        /// </summary>
        private const int UiAutomationTimeoutMs = 80;
        private static readonly Guid CUiAutomation8ClassId = new Guid("E22AD333-B25F-460C-83D0-0581107395C9");
        private const int ProcessIdPropertyId = 30002;
        private const int ControlTypePropertyId = 30003;
        private const int IsKeyboardFocusablePropertyId = 30009;
        private const int IsEnabledPropertyId = 30010;
        private const int ClassNamePropertyId = 30012;
        private const int IsTextPatternAvailablePropertyId = 30040;
        private const int IsValuePatternAvailablePropertyId = 30043;
        private const int ValueIsReadOnlyPropertyId = 30046;
        private const int ComboBoxControlTypeId = 50003;
        private const int EditControlTypeId = 50004;
        private const int CustomControlTypeId = 50025;
        private const int DocumentControlTypeId = 50030;

        /// <summary>
        /// A new automation object is created and released on every call, so no COM state is kept
        /// between calls. The try block has no catch, so COM failures such as timeouts reach the
        /// caller.
        /// </summary>
        internal bool HasEditableFocus(bool powerPointUiOnly)
        {
            object automationObject = null;
            UIAutomationClient.IUIAutomationCacheRequest cacheRequest = null;
            UIAutomationClient.IUIAutomationElement element = null;
            try
            {
                automationObject = Activator.CreateInstance(
                    Type.GetTypeFromCLSID(CUiAutomation8ClassId, true));
                var automation = (UIAutomationClient.IUIAutomation6)automationObject;
                automation.ConnectionTimeout = UiAutomationTimeoutMs;
                automation.TransactionTimeout = UiAutomationTimeoutMs;
                cacheRequest = automation.CreateCacheRequest();
                // Only the focused element itself is cached. With AutomationElementMode_None the
                // returned element carries cached values only, so every property must come from
                // the cache.
                cacheRequest.TreeScope = UIAutomationClient.TreeScope.TreeScope_Element;
                cacheRequest.AutomationElementMode =
                    UIAutomationClient.AutomationElementMode.AutomationElementMode_None;
                AddFocusProperties(cacheRequest);
                element = automation.GetFocusedElementBuildCache(cacheRequest);
                if (element == null)
                {
                    return false;
                }

                int processId = ReadInt(element, ProcessIdPropertyId);
                // A missing or non-integer process id reads as 0 and fails here. Focus reported
                // for a process other than the foreground window's process also gives false.
                if (processId <= 0 || !IsFocusedProcessForeground(processId))
                {
                    return false;
                }

                int controlTypeId = ReadInt(element, ControlTypePropertyId);
                string className = ReadString(element, ClassNamePropertyId);
                bool isEnabled = ReadBool(element, IsEnabledPropertyId);
                bool isKeyboardFocusable = ReadBool(element, IsKeyboardFocusablePropertyId);
                bool hasValuePattern =
                    ReadBool(element, IsValuePatternAvailablePropertyId);
                // The read-only flag is only read when a value pattern exists; otherwise a value
                // is treated as not editable.
                bool isValueReadOnly =
                    hasValuePattern && ReadBool(element, ValueIsReadOnlyPropertyId);
                bool hasTextPattern = ReadBool(element, IsTextPatternAvailablePropertyId);
                // Ids outside the four mapped types become an empty name, so the policy sees no
                // control type.
                string controlType = ControlTypeName(controlTypeId);
                if (powerPointUiOnly)
                {
                    return ShortcutHostWindowPolicy.IsPowerPointUiInputControl(
                        controlType,
                        className,
                        isEnabled,
                        isKeyboardFocusable,
                        hasValuePattern && !isValueReadOnly,
                        hasTextPattern);
                }

                return ShortcutHostWindowPolicy.IsEditableAutomationControl(
                    controlType,
                    className,
                    isEnabled,
                    isKeyboardFocusable,
                    hasValuePattern && !isValueReadOnly,
                    hasTextPattern);
            }
            finally
            {
                // Released in the reverse order of creation. Null entries from an early return or
                // a failed call are skipped.
                ReleaseComObject(element);
                ReleaseComObject(cacheRequest);
                ReleaseComObject(automationObject);
            }
        }

        /// <summary>
        /// Every property read through ReadInt, ReadBool or ReadString must be added here, because
        /// values come only from the cache built by this request.
        /// </summary>
        private static void AddFocusProperties(UIAutomationClient.IUIAutomationCacheRequest cacheRequest)
        {
            cacheRequest.AddProperty(ProcessIdPropertyId);
            cacheRequest.AddProperty(ControlTypePropertyId);
            cacheRequest.AddProperty(ClassNamePropertyId);
            cacheRequest.AddProperty(IsEnabledPropertyId);
            cacheRequest.AddProperty(IsKeyboardFocusablePropertyId);
            cacheRequest.AddProperty(IsValuePatternAvailablePropertyId);
            cacheRequest.AddProperty(ValueIsReadOnlyPropertyId);
            cacheRequest.AddProperty(IsTextPatternAvailablePropertyId);
        }

        /// <summary>
        /// Compares the focused element's process with the process that owns the foreground window.
        /// A missing window, or a zero return from GetWindowThreadProcessId, counts as not
        /// foreground.
        /// </summary>
        private static bool IsFocusedProcessForeground(int focusedProcessId)
        {
            IntPtr foreground = NativeMethods.GetForegroundWindow();
            return foreground != IntPtr.Zero
                && NativeMethods.GetWindowThreadProcessId(foreground, out uint foregroundProcessId) != 0
                && focusedProcessId == (int)foregroundProcessId;
        }

        private static int ReadInt(UIAutomationClient.IUIAutomationElement element, int propertyId)
        {
            // Any non-integer value, such as an unsupported-property marker or null, reads as 0.
            return element.GetCachedPropertyValue(propertyId) is int value ? value : 0;
        }

        private static bool ReadBool(UIAutomationClient.IUIAutomationElement element, int propertyId)
        {
            // Values arrive as objects; a bool is used as is, and an integer counts as true when
            // it is nonzero. Anything else is false.
            object value = element.GetCachedPropertyValue(propertyId);
            if (value is bool boolValue)
            {
                return boolValue;
            }
            return value is int intValue && intValue != 0;
        }

        private static string ReadString(UIAutomationClient.IUIAutomationElement element, int propertyId)
        {
            // A null or non-string value becomes an empty string, so the policy never receives
            // null.
            return element.GetCachedPropertyValue(propertyId) as string ?? string.Empty;
        }

        private static string ControlTypeName(int controlTypeId)
        {
            if (controlTypeId == EditControlTypeId)
            {
                return "ControlType.Edit";
            }
            if (controlTypeId == DocumentControlTypeId)
            {
                return "ControlType.Document";
            }
            if (controlTypeId == ComboBoxControlTypeId)
            {
                return "ControlType.ComboBox";
            }
            if (controlTypeId == CustomControlTypeId)
            {
                return "ControlType.Custom";
            }
            return string.Empty;
        }

        /// <summary>
        /// Drops all runtime references to the COM object at once. Exceptions are swallowed so that
        /// releasing one object cannot prevent the others in the finally block from being released.
        /// </summary>
        private static void ReleaseComObject(object value)
        {
            if (value == null || !Marshal.IsComObject(value))
            {
                return;
            }
            try
            {
                Marshal.FinalReleaseComObject(value);
            }
            catch
            {
            }
        }
    }

}
