/*
 * Reads an integer property of a COM object by name and returns fallback when it can't be read. It
 * first tries reflection through InvokeMember. If that throws, it retries the same property
 * through the dynamic binder for a fixed list of names. Any other name, or a second failure,
 * returns fallback.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static int ReadIntProperty(dynamic source, string name, int fallback)
    {
        // Values are converted with the invariant culture, so a string value such as "12" parses
        // the same way under any locale.
        try { return Convert.ToInt32(source.GetType().InvokeMember(name, BindingFlags.GetProperty, null, source, null), CultureInfo.InvariantCulture); }
        catch
        {
            try
            {
                if (name == "Id") return Convert.ToInt32(source.Id, CultureInfo.InvariantCulture);
                if (name == "Type") return Convert.ToInt32(source.Type, CultureInfo.InvariantCulture);
                if (name == "ZOrderPosition") return Convert.ToInt32(source.ZOrderPosition, CultureInfo.InvariantCulture);
                if (name == "EffectType") return Convert.ToInt32(source.EffectType, CultureInfo.InvariantCulture);
                if (name == "Exit") return Convert.ToInt32(source.Exit, CultureInfo.InvariantCulture);
                if (name == "TriggerType") return Convert.ToInt32(source.TriggerType, CultureInfo.InvariantCulture);
            }
            catch { }
            return fallback;
        }
    }
}
