// Stand-in replacement for the maker's ajaxLib and ajaxLib.QueryService libraries, which no registry
// serves: the query handler base, its command map and the request and result types that src/ uses.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.SessionState;
using Celestial.DB.DataLib;
using Newtonsoft.Json;

namespace ajaxLib
{
    /// <summary>msg is "ok" unless the handler sets its own message.</summary>
    public class CommandResult
    {
        public string msg { get; set; } = "ok";
        public object data { get; set; }
    }

    public class CommandRequestArgs
    {
        public CommandResult result = new CommandResult();
    }

    /// <summary>Wraps one value for a JSON result.</summary>
    public class a<T>
    {
        public T value { get; set; }
        public a(T value) { this.value = value; }
    }

    public static class HelperFunc
    {
        public static string ToJSONString(this object o)
        {
            return JsonConvert.SerializeObject(o);
        }
    }
}

namespace ajaxLib.QueryService
{
    public abstract class CmdBase
    {
        public string code;
        public abstract void Run(CommandRequestArgs args, CAdapter ad, string axn, string data);
    }

    public class CmdPing : CmdBase
    {
        public CmdPing() { code = "ping"; }
        public override void Run(CommandRequestArgs args, CAdapter ad, string axn, string data)
        {
            args.result.msg = "ok";
        }
    }

    /// <summary>Answers the version of the web application's assembly (the one that holds the handler).</summary>
    public class CmdVersion : CmdBase
    {
        public CmdVersion() { code = "version"; }
        public override void Run(CommandRequestArgs args, CAdapter ad, string axn, string data)
        {
            args.result.data = HttpContext.Current.Handler.GetType().Assembly.GetName().Version.ToString();
            args.result.msg = "ok";
        }
    }

    /// <summary>A command whose request data (JSON) is read into a T and handed to HandleRequest; no data gives null.
    /// A member sent as null or "" gets its type's empty value (Guid.Empty, 0, DateTime.MinValue), as when it is left out.</summary>
    public class CmdWithDataClassBase<T> : CmdBase
    {
        public Action<CommandRequestArgs, CAdapter, string, object> HandleRequest;
        public override void Run(CommandRequestArgs args, CAdapter ad, string axn, string data)
        {
            object o = string.IsNullOrEmpty(data) ? null : (object)JsonConvert.DeserializeObject<T>(data, new EmptyAsDefault());
            HandleRequest(args, ad, axn, o);
        }
    }

    class EmptyAsDefault : JsonConverter
    {
        public override bool CanConvert(Type t) { return t.IsValueType && Nullable.GetUnderlyingType(t) == null; }
        public override bool CanWrite { get { return false; } }
        public override void WriteJson(JsonWriter w, object value, JsonSerializer s) { throw new NotSupportedException(); }
        public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s)
        {
            if (r.TokenType == JsonToken.Null || "".Equals(r.Value)) return Activator.CreateInstance(t);
            return Newtonsoft.Json.Linq.JToken.Load(r).ToObject(t);
        }
    }

    public static class CommandHandler
    {
        static readonly Dictionary<string, CmdBase> _map = new Dictionary<string, CmdBase>(StringComparer.OrdinalIgnoreCase);

        public static void AddMap(CmdBase cmd)
        {
            _map[cmd.code] = cmd;
        }

        internal static CmdBase Find(string code)
        {
            CmdBase cmd;
            return code != null && _map.TryGetValue(code, out cmd) ? cmd : null;
        }
    }

    /// <summary>
    /// Serves form fields code, axn and data (a JSON object) and answers the result as JSON {msg, data}.
    /// Each request gets its own CAdapter on the connection string "ds".
    /// </summary>
    public abstract class queryBase : IHttpHandler, IRequiresSessionState
    {
        static readonly object _init_lock = new object();
        static bool _inited;

        public bool IsReusable { get { return false; } }

        public abstract void OnInit();

        public void ProcessRequest(HttpContext context)
        {
            lock (_init_lock)
            {
                if (!_inited) { OnInit(); _inited = true; }
            }

            CommandRequestArgs args = new CommandRequestArgs();
            CmdBase cmd = CommandHandler.Find(context.Request["code"]);
            if (cmd == null)
            {
                args.result.msg = "Unknown code";
            }
            else
            {
                using (CAdapter ad = new CAdapter(ConfigurationManager.ConnectionStrings["ds"].ConnectionString))
                {
                    cmd.Run(args, ad, context.Request["axn"], context.Request["data"]);
                }
            }
            context.Response.ContentType = "application/json";
            context.Response.Write(HelperFunc.ToJSONString(args.result));
        }
    }
}
