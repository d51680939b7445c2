using Xunit;

namespace digitalSignage.Tests;

public class ServiceTests
{
    [Fact]
    public void Ping_and_version_answer()
    {
        var c = new Client();
        Assert.Equal("ok", c.M("ping", ""));
        var v = c.Q("version", "");
        Assert.Equal("ok", (string?)v["msg"]);
        // Tied to the version string the site reports.
        Assert.Equal("1.0.0.0", (string?)v["data"]);
    }

    [Fact]
    public void Fields_sent_empty_or_null_reach_the_code_as_empty_values()
    {
        var admin = Client.Admin();
        // An empty string, a JSON null and an empty port all trip the same blank checks as a
        // missing field.
        Assert.Equal("ID cannot be blank", admin.M("display", "d", new { id = "" }));
        Assert.Equal("ID cannot be blank", admin.M("event", "d", new { id = (string?)null }));
        Assert.Equal("Please select user type", admin.M("user", "s", new { login_id = Client.NewEmail(), user_name = "u", pwd = "secret1", user_type_id = "", user_status_id = 1 }));
        Assert.Equal("Smtp port cannot be blank", admin.M("smtp", "s", new { smtp_server = "127.0.0.1", smtp_port = "", smtp_mailbox_uid = "ds@test.com", smtp_mailbox_pwd = "p" }));
        Assert.Equal("Invalid ID", new Client().M("user", "resetMyPwd", new { reset_id = (string?)null, pwd = "secret1" }));

        string d = admin.CreateDisplay(Client.Unique("e"));
        // Blank dates default to today for dt and a year from today for end_dt.
        Assert.Equal("ok", admin.M("file", "s", new { file_name = "a.jpg", file_size = 1, dt = "", end_dt = "", id_list = new[] { d } }));
        var row = Assert.Single(admin.Rows("file", "l", new { id_list = new[] { d } }))!;
        Assert.Equal(DateTime.Today, DateTime.Parse((string)row["dt"]!).Date);
        Assert.Equal(DateTime.Today.AddYears(1), DateTime.Parse((string)row["end_dt"]!).Date);
    }
}
