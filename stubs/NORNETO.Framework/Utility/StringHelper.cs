// Stand-in for the ERP maker's framework (NORNETO.Framework.Utility).
using System;

namespace NORNETO.Framework.Utility
{
    public static class StringHelper
    {
        /// <summary>Compares two keys as the ERP does: trimmed and ignoring case; null equals only null.</summary>
        public static bool CustomerEquals(string a, string b)
        {
            if (a == null || b == null) return a == b;
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
