namespace SyvaRix.Services;

// string.Split(char, options) with StringSplitOptions.TrimEntries, which .NET Framework's Split refuses.
// Declared in this namespace so that it is found before the Polyfill package's pass-through overload.
internal static class StringSplitCompat
{
    extension(string value)
    {
        public string[] Split(char separator, StringSplitOptions options)
        {
            IEnumerable<string> parts = value.Split([separator], StringSplitOptions.None);
            if ((options & StringSplitOptions.TrimEntries) != 0)
            {
                parts = parts.Select(part => part.Trim());
            }
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0)
            {
                parts = parts.Where(part => part.Length > 0);
            }
            return parts.ToArray();
        }
    }
}
