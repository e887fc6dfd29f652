// Stand-in for the ACL library: the helpers that the programs call.
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ACL.Sys;

public static class Tools
{
    public static string GetFullEtcPath(string name) => Path.Combine(AppContext.BaseDirectory, "etc", name + ".json");

    public static string SHA1HashStringForString(string text) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text)));

    public static void EncodeVal(StringBuilder text, string name, string value, string delimiter)
    {
        if (!string.IsNullOrEmpty(value))
            text.Append(name).Append(value).Append(delimiter);
    }

    public static decimal GetAmountFromString(string amount) => decimal.Parse(amount, CultureInfo.InvariantCulture);
}
