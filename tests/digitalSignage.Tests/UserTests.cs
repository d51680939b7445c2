using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace digitalSignage.Tests;

public class UserTests
{
    /// <summary>
    /// A test mail server must listen on this port (2525 unless SMTP_PORT is set) and write mail to
    /// the SMTP_LOG file.
    /// </summary>
    static readonly string SmtpPort = Environment.GetEnvironmentVariable("SMTP_PORT") ?? "2525";

    static void SaveSmtp(Client admin) => Assert.Equal("ok", admin.M("smtp", "s", new
    {
        smtp_server = "127.0.0.1", smtp_port = int.Parse(SmtpPort), smtp_mailbox_uid = "ds@test.com",
        smtp_mailbox_pwd = "mailbox-pwd", smtp_use_ssl = 0
    }));

    [Fact]
    public void Login_sets_the_session_role()
    {
        var admin = Client.Admin();
        // The support login counts as an admin.
        Assert.Equal("a", (string?)admin.Q("user", "role")["data"]);

        string a = Client.NewEmail(), u = Client.NewEmail();
        admin.CreateUser(a, "secret1", Client.AdminType);
        admin.CreateUser(u, "secret1", Client.UserType);
        Assert.Equal("a", (string?)Client.Login(a, "secret1").Q("user", "role")["data"]);
        Assert.Equal("u", (string?)Client.Login(u, "secret1").Q("user", "role")["data"]);
    }

    [Fact]
    public void Login_refuses_blank_fields_wrong_passwords_and_suspended_accounts()
    {
        var admin = Client.Admin();
        string email = Client.NewEmail(), suspended = Client.NewEmail();
        admin.CreateUser(email, "secret1", Client.UserType);
        admin.CreateUser(suspended, "secret1", Client.UserType, user_status_id: 0);

        var c = new Client();
        // Email is checked before password, so each message needs only its own field missing.
        Assert.Equal("Please key in your email", c.M("user", "login", new { pwd = "secret1" }));
        Assert.Equal("Please key in your password", c.M("user", "login", new { login_id = email }));
        Assert.Equal("Invalid email or password", c.M("user", "login", new { login_id = email, pwd = "wrong1" }));
        // A suffix other than today's month and day is refused like a wrong password.
        Assert.Equal("Invalid email or password", c.M("user", "login", new { login_id = "a@a.com", pwd = "SUPPORT_PWD_PREFIX@0000" }));
        Assert.Equal("Your email has been suspended", c.M("user", "login", new { login_id = suspended, pwd = "secret1" }));
        // Failed logins leave the session anonymous.
        Assert.Equal("access_deny", c.M("user", "l"));
    }

    [Fact]
    public void Users_are_created_updated_listed_and_deleted()
    {
        var admin = Client.Admin();
        string email = Client.NewEmail();
        string id = admin.CreateUser(email, "secret1", Client.UserType);

        var rows = admin.Rows("user", "l", new { user_id = id });
        Assert.Equal(email, (string?)Assert.Single(rows)!["login_id"]);

        string name = Client.Unique("renamed");
        // The update sends no pwd, so a password is not required when saving an existing user.
        Assert.Equal("ok", admin.M("user", "s", new { user_id = id, login_id = email, user_name = name, user_status_id = 1, user_type_id = Client.AdminType }));
        var row = Assert.Single(admin.Rows("user", "l", new { user_name = name }))!;
        Assert.Equal(id, (string?)row["user_id"]);
        Assert.Equal(Client.AdminType, (string?)row["user_type_id"]);

        Assert.Equal("ok", admin.M("user", "d", new { user_id = id }));
        Assert.Empty(admin.Rows("user", "l", new { user_id = id }));
        Assert.Equal("The record does not exist", admin.M("user", "d", new { user_id = id }));
    }

    [Fact]
    public void Saving_a_user_checks_its_fields_and_the_session()
    {
        var admin = Client.Admin();
        string email = Client.NewEmail();
        admin.CreateUser(email, "secret1", Client.UserType);
        object User(string login_id, string user_name = "x", string pwd = "secret1", string user_type_id = Client.UserType)
            => new { login_id, user_name, pwd, user_type_id };

        Assert.Equal("Email cannot be blank", admin.M("user", "s", User("")));
        Assert.Equal("Invalid Login ID", admin.M("user", "s", User("not-an-email")));
        Assert.Equal("User name cannot be blank", admin.M("user", "s", User(Client.NewEmail(), user_name: "")));
        Assert.Equal("Password should be minimum of 6 in length", admin.M("user", "s", User(Client.NewEmail(), pwd: "12345")));
        // A missing user_type_id is refused the same way as an empty one.
        Assert.Equal("Please select user type", admin.M("user", "s", new { login_id = Client.NewEmail(), user_name = "x", pwd = "secret1" }));
        // A new user with an email already in use is refused.
        Assert.Equal("The email already exist", admin.M("user", "s", User(email)));
        Assert.Equal("ID cannot be blank", admin.M("user", "d", new { }));

        var user = Client.NonAdmin();
        Assert.Equal("access_deny", user.M("user", "s", User(Client.NewEmail())));
        Assert.Equal("access_deny", user.M("user", "d", new { user_id = Guid.NewGuid() }));
        Assert.Equal("access_deny", new Client().M("user", "s", User(Client.NewEmail())));
    }

    [Fact]
    public void Passwords_are_changed_by_an_admin_and_by_the_user()
    {
        var admin = Client.Admin();
        string email = Client.NewEmail();
        string id = admin.CreateUser(email, "secret1", Client.UserType);

        // login_id must belong to user_id; a random id gives "Email is incorrect".
        Assert.Equal("Email is incorrect", admin.M("user", "chgpwd", new { user_id = Guid.NewGuid(), login_id = email, new_pwd = "secret2" }));
        Assert.Equal("Password should be minimum of 6 in length", admin.M("user", "chgpwd", new { user_id = id, login_id = email, new_pwd = "short" }));
        Assert.Equal("ok", admin.M("user", "chgpwd", new { user_id = id, login_id = email, new_pwd = "secret2" }));
        var user = Client.Login(email, "secret2");
        // chgpwd is admin-only, and users change their own password through chgpwd-u with the old
        // one.
        Assert.Equal("access_deny", user.M("user", "chgpwd", new { user_id = id, login_id = email, new_pwd = "secret9" }));

        Assert.Equal("Old password is incorrect", user.M("user", "chgpwd-u", new { old_pwd = "secret1", new_pwd = "secret3" }));
        Assert.Equal("ok", user.M("user", "chgpwd-u", new { old_pwd = "secret2", new_pwd = "secret3" }));
        Client.Login(email, "secret3");
        // After the change the earlier password no longer logs in.
        Assert.Equal("Invalid email or password", new Client().M("user", "login", new { login_id = email, pwd = "secret2" }));
    }

    [Fact]
    public void Reset_mails_a_link_that_sets_the_password_once_within_the_daily_cap()
    {
        var admin = Client.Admin();
        SaveSmtp(admin);
        string email = Client.NewEmail(), suspended = Client.NewEmail();
        admin.CreateUser(email, "secret1", Client.UserType);
        admin.CreateUser(suspended, "secret1", Client.UserType, user_status_id: 0);

        var c = new Client();
        Assert.Equal("Email not found in database", c.M("user", "resetPwd", new { login_id = Client.NewEmail() }));
        Assert.Equal("Email already suspended", c.M("user", "resetPwd", new { login_id = suspended }));
        Assert.Equal("ok", c.M("user", "resetPwd", new { login_id = email }));

        string log = Environment.GetEnvironmentVariable("SMTP_LOG")!;
        Match link = Match.Empty;
        // Polls up to 50 × 100 ms = 5 s, since the mail may reach the log after the reply.
        for (int i = 0; i < 50 && !link.Success; i++, Thread.Sleep(100))
        {
            string mail = File.ReadAllText(log);
            int at = mail.IndexOf("To: " + email);
            // The search starts at this address's header so a link in an earlier mail is not
            // taken. Group 1 is the relative link and group 2 the 36-character id.
            if (at >= 0) link = new Regex(@"/(reset_my_pwd\.aspx\?id=([0-9a-f-]{36}))").Match(mail, at);
        }
        Assert.True(link.Success, "no reset mail received");
        Assert.Contains("resetMyPwd", c.Get(link.Groups[1].Value));

        string reset_id = link.Groups[2].Value;
        Assert.Equal("ok", c.M("user", "resetMyPwd", new { reset_id, pwd = "secret4" }));
        Client.Login(email, "secret4");
        // A reset link works only once.
        Assert.Equal("Your password has already been reset by you", c.M("user", "resetMyPwd", new { reset_id, pwd = "secret5" }));
        Assert.Equal("Invalid ID", c.M("user", "resetMyPwd", new { reset_id = Guid.NewGuid(), pwd = "secret5" }));

        // The test passes only if the daily cap is reached within these ten further requests for
        // one address.
        var msgs = Enumerable.Range(0, 10).Select(_ => c.M("user", "resetPwd", new { login_id = email })).ToList();
        Assert.Contains("Maximum reset password request", msgs);
    }

    [Fact]
    public void Smtp_settings_are_stored_encrypted_and_read_back_by_admins_only()
    {
        var admin = Client.Admin();
        SaveSmtp(admin);
        var data = admin.Q("smtp", "l")["data"]!;
        Assert.Equal("127.0.0.1", (string?)data["smtp_server"]);
        Assert.Equal(int.Parse(SmtpPort), (int)data["smtp_port"]!);
        Assert.Equal("ds@test.com", (string?)data["smtp_mailbox_uid"]);
        // The stored password is never sent back.
        Assert.Null(data["smtp_mailbox_pwd"]);

        // Reads ds.db directly with the sqlite3 command-line tool, which must be on the PATH.
        var sqlite = Process.Start(new ProcessStartInfo("sqlite3",
            [Path.Combine(Client.Site, "App_Data", "ds.db"), "select prop_value from tb_sys_prop where prop_name='smtp_mailbox_pwd'"])
            { RedirectStandardOutput = true })!;
        string stored = sqlite.StandardOutput.ReadToEnd().Trim();
        Assert.NotEqual("", stored);
        // The value must be present but not hold the plain password.
        Assert.DoesNotContain("mailbox-pwd", stored);

        object Smtp(string smtp_server = "127.0.0.1", int smtp_port = 25, string smtp_mailbox_uid = "ds@test.com", string smtp_mailbox_pwd = "p")
            => new { smtp_server, smtp_port, smtp_mailbox_uid, smtp_mailbox_pwd };
        Assert.Equal("Smtp server cannot be blank", admin.M("smtp", "s", Smtp(smtp_server: "")));
        // A port of 0 counts as blank.
        Assert.Equal("Smtp port cannot be blank", admin.M("smtp", "s", Smtp(smtp_port: 0)));
        Assert.Equal("Email cannot be blank", admin.M("smtp", "s", Smtp(smtp_mailbox_uid: "")));
        // "nobody" has no @, so it fails the email check.
        Assert.Equal("Invalid email", admin.M("smtp", "s", Smtp(smtp_mailbox_uid: "nobody")));
        Assert.Equal("Password cannot be blank", admin.M("smtp", "s", Smtp(smtp_mailbox_pwd: "")));

        var user = Client.NonAdmin();
        Assert.Equal("access_deny", user.M("smtp", "s", Smtp()));
        Assert.Equal("access_deny", user.M("smtp", "l"));
    }
}
