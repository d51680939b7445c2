using System.Text.Json.Nodes;
using Xunit;

namespace digitalSignage.Tests;

public class FileDeviceTests
{
    [Fact]
    public void Files_are_saved_per_display_updated_listed_and_deleted()
    {
        var admin = Client.Admin();
        string d1 = admin.CreateDisplay(Client.Unique("f")), d2 = admin.CreateDisplay(Client.Unique("f"));
        // The size is sent in bytes (2 × 1024 × 1024) and the file goes to both displays.
        Assert.Equal("ok", admin.M("file", "s", new { file_name = "clip one.jpg", file_size = 2 * 1024 * 1024, start_time = "08:00", id_list = new[] { d1, d2 } }));
        // The refused anonymous delete leaves d2's record, which is checked below.
        Assert.Equal("access_deny", new Client().M("file", "d", new { file_name = "clip one.jpg", id_list = new[] { d2 } }));

        var row = Assert.Single(admin.Rows("file", "l", new { id_list = new[] { d1 } }))!;
        // The space is stored as an underscore, yet update and delete still find the file by "clip
        // one.jpg".
        Assert.Equal("clip_one.jpg", (string?)row["file_name"]);
        // Sizes are listed in MB: 2,097,152 bytes gives 2.0.
        Assert.Equal(2.0, (double)row["file_size"]!);
        Assert.Equal("clip_one.jpg", (string?)Assert.Single(JsonNode.Parse(admin.Get($"contents/{d2}/file.json"))!.AsArray())!["file_name"]);

        // An update touches only the listed displays, so d2 keeps 08:00.
        Assert.Equal("ok", admin.M("file", "u", new { file_name = "clip one.jpg", start_time = "09:00", id_list = new[] { d1 } }));
        Assert.Equal("09:00", (string?)Assert.Single(admin.Rows("file", "l", new { id_list = new[] { d1 } }))!["start_time"]);
        Assert.Equal("08:00", (string?)Assert.Single(admin.Rows("file", "l", new { id_list = new[] { d2 } }))!["start_time"]);

        Assert.Equal("ok", admin.M("file", "d", new { file_name = "clip one.jpg", id_list = new[] { d1 } }));
        Assert.Empty(admin.Rows("file", "l", new { id_list = new[] { d1 } }));
        // Deleting rewrites file.json as an empty array rather than removing it.
        Assert.Empty(JsonNode.Parse(admin.Get($"contents/{d1}/file.json"))!.AsArray());
        Assert.Equal("The record does not exist", admin.M("file", "d", new { file_name = "clip one.jpg", id_list = new[] { d1 } }));
    }

    [Fact]
    public void File_save_refuses_large_files_missing_displays_and_anonymous_sessions()
    {
        var admin = Client.Admin();
        string d = admin.CreateDisplay(Client.Unique("f"));
        // 51 × 1024 × 1024 bytes is over the 50MB limit.
        Assert.Equal("File size is bigger than 50MB", admin.M("file", "s", new { file_name = "big.mp4", file_size = 51 * 1024 * 1024, id_list = new[] { d } }));
        // A list holding only a blank id counts as no display.
        Assert.Equal("Please select a display", admin.M("file", "s", new { file_name = "a.jpg", file_size = 1, id_list = new[] { "" } }));
        Assert.Equal("access_deny", new Client().M("file", "s", new { file_name = "a.jpg", file_size = 1, id_list = new[] { d } }));
        // None of the refused saves left a record.
        Assert.Empty(admin.Rows("file", "l", new { id_list = new[] { d } }));
    }

    [Fact]
    public void Devices_register_refresh_and_list_for_logged_in_sessions()
    {
        var player = new Client();
        string dev_name = Client.Unique("player");
        // An anonymous session may register a device, but only an admin may list devices.
        Assert.Equal("ok", player.M("device", "s", new { dev_name, dev_loc = "Lobby" }));

        var admin = Client.Admin();
        // Picked by name because devices from other tests and runs are listed too.
        JsonNode Mine() => Assert.Single(admin.Rows("device", "l"), r => (string?)r!["dev_name"] == dev_name)!;
        string first = (string)Mine()["last_success_on"]!;
        // The pause lets the second save get a different timestamp.
        Thread.Sleep(20);
        Assert.Equal("ok", player.M("device", "s", new { dev_name, dev_loc = "Lobby" }));
        Assert.NotEqual(first, (string?)Mine()["last_success_on"]);

        Assert.Equal("access_deny", player.M("device", "l"));
    }
}
