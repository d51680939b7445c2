// Stand-in replacement for the maker's Celestial.Common library, which no registry serves: session,
// configuration, date, path, file and mail-merge helpers (CFuncs) and the extension methods src/ calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Celestial.Common
{
    public static class CFuncs
    {
        const string _sess_uid = "current_sess_uid";

        public static Guid GetCurrentSessUid()
        {
            return HttpContext.Current.Session[_sess_uid].ToGuid();
        }

        public static void SetCurrentSessUid(Guid uid)
        {
            HttpContext.Current.Session[_sess_uid] = uid;
        }

        public static string GetSessionParam(string name)
        {
            return HttpContext.Current.Session[name].ToStr();
        }

        public static void SetSessionParam(string name, string value)
        {
            HttpContext.Current.Session[name] = value;
        }

        public static string ReadConfig(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        public static bool IsValidEmail(string s)
        {
            return s != null && Regex.IsMatch(s, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        /// <summary>Turns a date as a user types it (yyyyMMdd, yyyy-MM-dd, dd/MM/yyyy ...) into the stored form yyyyMMdd.</summary>
        public static string FmtToSysDate(string s)
        {
            if (s.IsEmpty()) return s;
            string[] formats = { "yyyyMMdd", "yyyy-MM-dd", "yyyy/MM/dd", "dd/MM/yyyy", "d/M/yyyy" };
            DateTime d;
            if (!DateTime.TryParseExact(s.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            {
                d = DateTime.Parse(s, CultureInfo.InvariantCulture);
            }
            return d.ToString("yyyyMMdd");
        }

        /// <summary>The web application's root folder, ending with a separator.</summary>
        public static string GetAppDir()
        {
            return HttpRuntime.AppDomainAppPath;
        }

        public static void EnsureFolderExists(string dir)
        {
            Directory.CreateDirectory(dir);
        }

        public static string PathCombine(string a, string b)
        {
            return Path.Combine(a, b);
        }

        public static void WriteToFile(string path, string text, bool append)
        {
            if (append) File.AppendAllText(path, text);
            else File.WriteAllText(path, text);
        }

        /// <summary>The application's URL as the client called it, ending with '/'.</summary>
        public static string Url_GetAppUrl(HttpContext context)
        {
            string app = context.Request.ApplicationPath.TrimEnd('/') + "/";
            return context.Request.Url.GetLeftPart(UriPartial.Authority) + app;
        }

        /// <summary>Replaces each {field} in the document with its value.</summary>
        public static void MailMerge_MergeDoc(StringBuilder doc, NameValueCollection flds)
        {
            foreach (string key in flds.AllKeys)
            {
                doc.Replace("{" + key + "}", flds[key]);
            }
        }
    }

    public static class Extensions
    {
        public static bool IsEmpty(this string s) { return string.IsNullOrWhiteSpace(s); }
        public static bool IsNotEmpty(this string s) { return !s.IsEmpty(); }
        public static bool IsEmpty(this Guid g) { return g == Guid.Empty; }
        public static bool IsNotEmpty(this Guid g) { return !g.IsEmpty(); }
        public static bool IsEmpty(this int i) { return i == 0; }
        public static bool IsNotEmpty(this int i) { return !i.IsEmpty(); }
        public static bool IsEmpty(this DateTime d) { return d == DateTime.MinValue; }
        public static bool IsNotEmpty(this DateTime d) { return !d.IsEmpty(); }
        public static bool IsEmpty(this ICollection c) { return c == null || c.Count == 0; }
        public static bool IsNotEmpty(this ICollection c) { return !c.IsEmpty(); }
        public static bool IsEmpty(this DataTable t) { return t == null || t.Rows.Count == 0; }
        public static bool IsNotEmpty(this DataTable t) { return !t.IsEmpty(); }

        public static bool IsEqual(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>DBNull for null, else the value itself.</summary>
        public static object ToDbValue<T>(this T v)
        {
            return v == null ? DBNull.Value : (object)v;
        }

        /// <summary>The Guid's lower-case text; empty for Guid.Empty.</summary>
        public static string GuidToStr(this Guid g) { return g == Guid.Empty ? "" : g.ToString(); }

        /// <summary>The Guid as a quoted literal for DataTable.Select.</summary>
        public static string ToSql(this Guid g) { return "'" + g.GuidToStr() + "'"; }

        public static string ToStr(this object o) { return Convert.ToString(o, CultureInfo.InvariantCulture); }

        public static Guid ToGuid(this object o)
        {
            Guid g;
            if (o is Guid) return (Guid)o;
            return Guid.TryParse(o.ToStr(), out g) ? g : Guid.Empty;
        }

        public static int ToInt(this object o)
        {
            int i;
            return int.TryParse(o.ToStr(), NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : 0;
        }

        public static DateTime ToDate(this object o)
        {
            DateTime d;
            if (o is DateTime) return (DateTime)o;
            return DateTime.TryParse(o.ToStr(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }

        public static bool ToBool(this object o)
        {
            string s = o.ToStr();
            return s == "1" || s.IsEqual("true");
        }

        public static string FormatString(this string s, params object[] args) { return string.Format(s, args); }

        /// <summary>Copies every readable property of src into the writable property of the same name on dest.</summary>
        public static void CopyTo(this object src, object dest)
        {
            foreach (var dp in dest.GetType().GetProperties())
            {
                var sp = src.GetType().GetProperty(dp.Name);
                if (sp != null && sp.CanRead && dp.CanWrite) dp.SetValue(dest, sp.GetValue(src));
            }
        }

        /// <summary>Creates an item, adds it to the list and returns it.</summary>
        public static T Add<T>(this List<T> l) where T : new()
        {
            T item = new T();
            l.Add(item);
            return item;
        }
    }
}
