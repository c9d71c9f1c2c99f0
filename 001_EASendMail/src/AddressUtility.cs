using System;
using System.Globalization;

namespace EASendMail
{
    /// <summary>
    /// Converts the domain of an address between Unicode and its ASCII ("xn--") form
    /// </summary>
    internal sealed class AddressUtility
    {
        public static string ConvertFromIDNString(string address)
        {
            int idx = address.LastIndexOf("@");
            string domain = address.Substring(idx + 1);
            for (int i = 0; idx != -1 && i < domain.Length; i++)
            {
                if (domain[i] > 127)
                {
                    return address.Substring(0, idx + 1) + new IdnMapping().GetAscii(domain);
                }
            }
            return address;
        }

        public static string ConvertToIDNString(string address)
        {
            int idx = address.LastIndexOf("@");
            string domain = address.Substring(idx + 1);
            if (idx == -1 || domain.ToLower().IndexOf("xn--") == -1)
            {
                return address;
            }
            return address.Substring(0, idx + 1) + new IdnMapping().GetUnicode(domain);
        }
    }
}
