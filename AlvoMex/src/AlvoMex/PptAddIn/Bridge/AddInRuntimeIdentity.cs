using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using AlvoMex.PptAddIn.Core;

namespace AlvoMex.PptAddIn.Bridge
{
    /// <summary>
    /// Which add-in build answers on the pipe: the host process, the loaded assembly and its file
    /// stamp, and the policy versions the shell compares. Captured once when the bridge is built.
    /// </summary>
    internal sealed class AddInRuntimeIdentity
    {
        private AddInRuntimeIdentity()
        {
        }

        public int ProcessId { get; private set; }
        public string AssemblyPath { get; private set; }
        public string AssemblyVersion { get; private set; }
        public string AssemblyWriteTimeUtc { get; private set; }
        public string RuntimeVersion { get; private set; }
        public bool Is64BitProcess { get; private set; }

        public static AddInRuntimeIdentity Capture()
        {
            Assembly assembly = typeof(AddInRuntimeIdentity).Assembly;
            string path = assembly.Location ?? string.Empty;
            string writeTime = string.Empty;
            try
            {
                if (path.Length > 0 && File.Exists(path))
                {
                    writeTime = File.GetLastWriteTimeUtc(path).ToString("o", CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }
            return new AddInRuntimeIdentity
            {
                ProcessId = Process.GetCurrentProcess().Id,
                AssemblyPath = path,
                AssemblyVersion = Convert.ToString(assembly.GetName().Version, CultureInfo.InvariantCulture) ?? string.Empty,
                AssemblyWriteTimeUtc = writeTime,
                RuntimeVersion = Environment.Version.ToString(),
                Is64BitProcess = Environment.Is64BitProcess
            };
        }

        public string ToLogSummary()
        {
            return "pid=" + ProcessId + " version=" + AssemblyVersion + " written=" + AssemblyWriteTimeUtc
                + " clr=" + RuntimeVersion + " x64=" + Is64BitProcess + " path=" + AssemblyPath;
        }

        /// <summary>Dates are written as ISO 8601 strings, which every client reads.</summary>
        public string ToJson()
        {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "processId", ProcessId },
                { "assemblyPath", AssemblyPath },
                { "assemblyVersion", AssemblyVersion },
                { "assemblyWriteTimeUtc", AssemblyWriteTimeUtc },
                { "runtimeVersion", RuntimeVersion },
                { "is64BitProcess", Is64BitProcess },
                { "shortcutReliabilityPolicyVersion", ShortcutInvocationReliabilityPolicy.Version },
                { "watchdogPolicyVersion", ShellWatchdogPolicy.Version }
            });
        }
    }
}
