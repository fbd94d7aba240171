// Stand-in of the host program's framework: string, URL, script and feature-bit helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.util
{
  public static class StringExtensions
  {
    public static bool IsSet(this string value) => !string.IsNullOrEmpty(value);

    public static bool IsSet(this SecureString value) => value != null && value.Length > 0;

    public static SecureString AsSecureString(this string value)
    {
      var secure = new SecureString();
      foreach (char c in value ?? "")
        secure.AppendChar(c);
      secure.MakeReadOnly();
      return secure;
    }

    /// <summary>Keeps the first maxLength characters.</summary>
    public static string TruncateRight(this string value, int maxLength) =>
      value != null && value.Length > maxLength ? value.Substring(0, maxLength) : value;

    public static SessionId FetchSessionId(this string value) => new SessionId(value);
  }

  /// <summary>Marks a property that the host fills with its service of that type.</summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class InjectAttribute : Attribute { }

  public static class JavaScriptUtil
  {
    /// <summary>Reads the script embedded in the assembly under the given resource name.</summary>
    public static string LoadJavaScriptFromFile(string resourceName, Assembly assembly)
    {
      using (Stream stream = assembly.GetManifestResourceStream(resourceName))
      {
        if (stream == null)
          throw new FileNotFoundException("No embedded script " + resourceName, resourceName);
        using (var reader = new StreamReader(stream, Encoding.UTF8))
          return reader.ReadToEnd();
      }
    }
  }

  public static class ConvertUtils
  {
    public static string UrlEncode(string value) => WebUtility.UrlEncode(value);

    public static string UrlDecode(string value) => WebUtility.UrlDecode(value);
  }

  /// <summary>
  /// Query parameters of a URL: the part between '?' and '#'. Values are handed out as they stand
  /// in the URL, not decoded; names are compared without case.
  /// </summary>
  public static class BaseUrlUtil
  {
    public static string GetUrlParameterValue(string url, string name)
    {
      if (url == null)
        return null;
      string pair = Split(url, out _, out _).FirstOrDefault(p => IsNamed(p, name));
      return pair == null ? null : pair.Substring(Math.Min(pair.Length, name.Length + 1));
    }

    /// <summary>Appends a query such as "a=1&amp;b=2" before the fragment.</summary>
    public static void AddUrlParameter(ref string url, string query)
    {
      List<string> pairs = Split(url, out string head, out string fragment);
      pairs.Add(query);
      url = Join(head, pairs, fragment);
    }

    internal static void SetParameter(ref string url, string name, string encodedValue)
    {
      List<string> pairs = Split(url, out string head, out string fragment);
      int index = pairs.FindIndex(p => IsNamed(p, name));
      pairs.RemoveAll(p => IsNamed(p, name));
      if (encodedValue != null)
        pairs.Insert(index < 0 ? pairs.Count : index, name + "=" + encodedValue);
      url = Join(head, pairs, fragment);
    }

    private static bool IsNamed(string pair, string name) =>
      pair.Split('=')[0].Equals(name, StringComparison.OrdinalIgnoreCase);

    private static List<string> Split(string url, out string head, out string fragment)
    {
      int hash = url.IndexOf('#');
      fragment = hash < 0 ? "" : url.Substring(hash);
      string rest = hash < 0 ? url : url.Substring(0, hash);
      int question = rest.IndexOf('?');
      head = question < 0 ? rest : rest.Substring(0, question);
      return question < 0 ? new List<string>()
        : rest.Substring(question + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private static string Join(string head, List<string> pairs, string fragment) =>
      head + (pairs.Count > 0 ? "?" + string.Join("&", pairs) : "") + fragment;
  }

  public static class UrlTools
  {
    public static void RemoveURLParamater(ref string url, string name) => BaseUrlUtil.SetParameter(ref url, name, null);
  }

  /// <summary>Feature bits that the page asks for; the text has one '0' or '1' per bit, bit 0 first.</summary>
  public class FeatureBits
  {
    public const int NWBC_NATIVE_SAPGUI_NAV = 0;
    public const int NWBC_FLP_LOGOUT = 1;
    public const int NWBC_NAVMODES = 2;
    public const int NWBC_FLP_READY = 3;
    public const int NWBC_FLP_READY_CALLBACK = 4;

    private readonly bool[] _bits = new bool[NWBC_FLP_READY_CALLBACK + 1];

    public void Set(int bit) => _bits[bit] = true;

    public override string ToString() => new string(_bits.Select(b => b ? '1' : '0').ToArray());
  }
}

namespace com.sap.nw.nwbc.browser.util
{
  public static class BrowserHelper
  {
    /// <summary>Sets the parameter to the escaped value; a null value leaves the URL as it is.</summary>
    public static void AddOrReplaceUrlParameter(ref string url, string name, string value)
    {
      if (value != null)
        com.sap.nw.nwbc.util.BaseUrlUtil.SetParameter(ref url, name, Uri.EscapeDataString(value));
    }
  }
}
