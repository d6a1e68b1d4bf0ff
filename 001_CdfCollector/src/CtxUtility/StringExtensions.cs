using System;

namespace CtxUtility
{
    public static class StringExtensions
    {
        public static int CustomIndexOf(this string source, string value, StringComparison comparison)
        {
            return source.IndexOf(value, comparison);
        }
    }
}
