using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace digitalSignage.Tests;

/// <summary>A client of query.ashx with its own session cookie.</summary>
public class Client
{
    /// <summary>
    /// The site must already be running on this port; DS_PORT overrides the default 8080.
    /// </summary>
    public static readonly string BaseUrl = $"http://127.0.0.1:{Environment.GetEnvironmentVariable("DS_PORT") ?? "8080"}/";
    /// <summary>
    /// Without DS_SITE, the site is taken as the src folder five levels above the test output;
    /// UserTests reads App_Data/ds.db from it.
    /// </summary>
    public static readonly string Site = Environment.GetEnvironmentVariable("DS_SITE")
        ?? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src"));
    /// <summary>
    /// CreateUser sends these as user_type_id; UserTests expects AdminType to give role "a" and
    /// UserType role "u".
    /// </summary>
    public const string AdminType = "91aaf221-3c8d-435d-a0fd-04a010fbcfdc";
    public const string UserType = "53589731-5c18-4a0c-98bb-53d0727cc21d";

    /// <summary>
    /// Each Client keeps its own cookies, so each instance is a separate session and a new Client
    /// is an anonymous one.
    /// </summary>
    readonly HttpClient _http = new(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(BaseUrl) };

    /// <summary>
    /// Posts code and axn as a form. The data field is left out entirely when data is null, which
    /// differs from sending an empty object.
    /// </summary>
    public JsonNode Q(string code, string axn, object? data = null)
    {
        var form = new Dictionary<string, string> { ["code"] = code, ["axn"] = axn };
        if (data != null) form["data"] = JsonSerializer.Serialize(data);
        var r = _http.PostAsync("query.ashx", new FormUrlEncodedContent(form)).Result;
        // Refusals come back as a msg in a 200 reply, so any other status fails the test at once.
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        return JsonNode.Parse(r.Content.ReadAsStringAsync().Result)!;
    }

    /// <summary>The reply's msg.</summary>
    public string? M(string code, string axn, object? data = null) => (string?)Q(code, axn, data)["msg"];

    /// <summary>The reply's data as rows; fails unless msg is "ok".</summary>
    public JsonArray Rows(string code, string axn, object? data = null)
    {
        var r = Q(code, axn, data);
        Assert.Equal("ok", (string?)r["msg"]);
        return r["data"]!.AsArray();
    }

    public string Get(string path) => _http.GetStringAsync(path).Result;

    /// <summary>
    /// Random addresses keep reruns against the same database from hitting "The email already
    /// exist".
    /// </summary>
    public static string NewEmail() => Guid.NewGuid().ToString("N")[..12] + "@test.com";
    public static string Unique(string s) => s + "-" + Guid.NewGuid().ToString("N")[..8];

    public static Client Login(string login_id, string pwd)
    {
        var c = new Client();
        Assert.Equal("ok", c.M("user", "login", new { login_id, pwd }));
        return c;
    }

    /// <summary>The built-in support login, which counts as an admin.</summary>
    public static Client Admin() => Login("a@a.com", "SUPPORT_PWD_PREFIX@" + DateTime.Now.ToString("MMdd"));

    public string CreateUser(string login_id, string pwd, string user_type_id, int user_status_id = 1)
    {
        var r = Q("user", "s", new { login_id, user_name = login_id, pwd, user_type_id, user_status_id });
        Assert.Equal("ok", (string?)r["msg"]);
        // A saved user's id comes back under data.value, while a display's comes under data.id.
        return (string)r["data"]!["value"]!;
    }

    /// <summary>A new user of the plain user type, logged in.</summary>
    public static Client NonAdmin()
    {
        string email = NewEmail();
        Admin().CreateUser(email, "secret1", UserType);
        return Login(email, "secret1");
    }

    /// <summary>
    /// The directory is derived from the name so DisplayTests can filter on the "-dir" text.
    /// </summary>
    public string CreateDisplay(string name, int is_in_use = 1)
    {
        var r = Q("display", "s", new { name, directory = name + "-dir", is_in_use });
        Assert.Equal("ok", (string?)r["msg"]);
        return (string)r["data"]!["id"]!;
    }
}
