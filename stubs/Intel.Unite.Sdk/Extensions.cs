// Stand-in for the Intel Unite SDK's string extensions (netstandard2.0 has no Contains overload taking a StringComparison).
using System;

namespace Intel.Unite.Common.Extensions
{
    public static class StringExtensions
    {
        public static bool Contains(this string source, string value, StringComparison comparisonType)
        {
            return source.IndexOf(value, comparisonType) >= 0;
        }
    }
}
