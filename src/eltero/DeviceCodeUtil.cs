using System.Text;

namespace eltero
{
    /// <summary>
    /// Device codes as typed or scanned. The written-down format:
    /// - Cleaning: spaces, tabs and dashes are dropped and letters are upper-cased, so
    ///   "abcd-0123 4567-89ef" becomes "ABCD0123456789EF".
    /// - Serial number (SN), the device code: after cleaning, exactly 16 hexadecimal characters
    ///   (0-9, A-F); it is usually printed as four groups of four, "ABCD-0123-4567-89EF".
    /// - SKU, the product number on the box: after cleaning, 12 or 13 digits only (the box's
    ///   UPC-A or EAN-13 barcode).
    /// - Anything else is Unknown.
    /// </summary>
    public static class DeviceCodeUtil
    {
        public enum CodeType
        {
            Unknown,
            SKU,
            SN
        }

        public static string CleanDeviceCode(string code)
        {
            StringBuilder clean = new StringBuilder();
            foreach (char c in code ?? string.Empty)
            {
                if (c != '-' && !char.IsWhiteSpace(c))
                {
                    clean.Append(char.ToUpperInvariant(c));
                }
            }
            return clean.ToString();
        }

        public static CodeType GetCodeType(string code)
        {
            string clean = CleanDeviceCode(code);
            if ((clean.Length == 12 || clean.Length == 13) && All(clean, "0123456789"))
            {
                return CodeType.SKU;
            }
            if (clean.Length == 16 && All(clean, "0123456789ABCDEF"))
            {
                return CodeType.SN;
            }
            return CodeType.Unknown;
        }

        private static bool All(string text, string allowed)
        {
            foreach (char c in text)
            {
                if (allowed.IndexOf(c) < 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
