/*
 * Holds fixed product name strings and builds a user agent string from an optional version.
 */
using System;

namespace Storm.RepairTool
{
    static class ProductBranding
    {
        public const string ProductName = "ExcelTools RepairTool";

        public const string ProductNameAbbreviation = "ETRT";

        public const string FullProductName = "MarketView ExcelTools RepairTool";

        private const string __userAgentPrefix = "ExcelTools";

        /// <summary>
        /// Trims the version first: " 2.1 " gives the prefix followed by "/2.1", while null, empty
        /// or whitespace gives the bare prefix.
        /// </summary>
        public static string GetUserAgent(string productVersion)
        {
            string trimmed = productVersion?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return __userAgentPrefix;
            }
            return $"{__userAgentPrefix}/{trimmed}";
        }
    }
}
