using System.Text.Json.Nodes;
using Xunit;

namespace digitalSignage.Tests;

public class EventTests
{
    static string Today(string format = "yyyyMMdd") => DateTime.Now.ToString(format);

    static string SaveEvent(Client c, object e)
    {
        var r = c.Q("event", "s", e);
        Assert.Equal("ok", (string?)r["msg"]);
        return (string)r["data"]!["id"]!;
    }

    /// <summary>
    /// Sorted so comparisons ignore the order the server lists rows in.
    /// </summary>
    static string[] Ids(JsonArray rows) => rows.Select(r => (string)r!["id"]!).Order().ToArray();

    [Fact]
    public void Events_are_saved_with_their_displays_listed_and_deleted()
    {
        var admin = Client.Admin();
        string d1 = admin.CreateDisplay(Client.Unique("ev")), d2 = admin.CreateDisplay(Client.Unique("ev"));
        // dt is sent as yyyy-MM-dd and is expected back as yyyyMMdd.
        string id = SaveEvent(admin, new { description = "Opening", dt = Today("yyyy-MM-dd"), end_dt = Today("yyyy-MM-dd"), display_list = new[] { d1 } });

        var row = Assert.Single(admin.Rows("event", "l", new { id }))!;
        Assert.Equal(Today(), (string?)row["dt"]);
        Assert.Equal([d1], row["display_list"]!.AsArray().Select(x => (string)x!));

        // Resaving with the id replaces the display list, going from one display to two.
        SaveEvent(admin, new { id, description = "Closing", dt = Today(), end_dt = Today(), display_list = new[] { d1, d2 } });
        row = Assert.Single(admin.Rows("event", "l", new { id }))!;
        Assert.Equal("Closing", (string?)row["description"]);
        Assert.Equal(2, row["display_list"]!.AsArray().Count);

        Assert.Equal("ok", admin.M("event", "d", new { id }));
        Assert.Empty(admin.Rows("event", "l", new { id }));
        // A second delete of the same id finds nothing.
        Assert.Equal("The record does not exist", admin.M("event", "d", new { id }));
        // An empty object still counts as a missing id.
        Assert.Equal("ID cannot be blank", admin.M("event", "d", new { }));
        Assert.Equal("access_deny", new Client().M("event", "l"));
    }

    [Fact]
    public void Event_list_filters_by_today_venue_display_and_linked_display()
    {
        var admin = Client.Admin();
        string venue = Client.Unique("Tower");
        string d1 = admin.CreateDisplay(Client.Unique("ev")), d2 = admin.CreateDisplay(Client.Unique("ev"));
        string now = SaveEvent(admin, new { description = "now", venue, dt = Today(), end_dt = Today(), display_id = d1, display_list = new[] { d1 } });
        string past = SaveEvent(admin, new { description = "past", venue, dt = "20200101", end_dt = "20200102", display_id = d2, display_list = new[] { d1, d2 } });

        Assert.Equal(new[] { now, past }.Order(), Ids(admin.Rows("event", "l", new { venue })));
        // start_dt is "x", not a date, yet the list keeps only the event dated today.
        Assert.Equal([now], Ids(admin.Rows("event", "l", new { venue, start_dt = "x" })));
        // display_id matches the event's own display_id, while has_display_id matches membership
        // of display_list.
        Assert.Equal([past], Ids(admin.Rows("event", "l", new { display_id = d2 })));
        Assert.Equal([past], Ids(admin.Rows("event", "l", new { has_display_id = d2 })));
        // When both are sent, both must hold: "past" lists d1 but its own display is d2.
        Assert.Equal([now], Ids(admin.Rows("event", "l", new { display_id = d1, has_display_id = d1 })));
        Assert.Equal([past], Ids(admin.Rows("event", "l", new { display_id = d2, has_display_id = d1 })));
    }

    [Fact]
    public void Publish_writes_each_displays_events_settings_and_file_list()
    {
        var admin = Client.Admin();
        string d = admin.CreateDisplay(Client.Unique("pub"));
        // Gives the display a file so publish writes its file.json.
        Assert.Equal("ok", admin.M("file", "s", new { file_name = "poster.jpg", file_size = 1024, id_list = new[] { d } }));
        string id = SaveEvent(admin, new
        {
            description = "Show", dt = Today("yyyy-MM-dd"), end_dt = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd"),
            play_video = 1, play_video_after_x_minute = 2, ext_video = 1, video_w = 640, video_h = 480, video_display_layout = "full",
            display_list = new[] { d }
        });

        // An empty object is accepted, while leaving data out gives "param cannot be blank".
        var r = admin.Q("event", "publish", new { });
        Assert.Equal("ok", (string?)r["msg"]);
        Assert.Contains(d + "/data.json", (string?)r["data"]);

        var data = Assert.Single(JsonNode.Parse(admin.Get($"contents/{d}/data.json"))!.AsArray())!;
        Assert.Equal(id, (string?)data["id"]);
        // Two minutes are published as 120, i.e. seconds.
        Assert.Equal(120, (int)data["play_video_after_x_minute"]!);

        // The trailing \r is trimmed so either line ending passes.
        var b = admin.Get($"contents/{d}/b.txt").Split('\n').Select(s => s.TrimEnd('\r')).ToArray();
        // Only the first eight lines are checked, in this exact order, with dates as yyyy-MM-dd.
        Assert.Equal(new[] { "ds_play_video=1", "ds_play_video_after=120", "ds_play_video_ext=1", "ds_play_video_w=640",
            "ds_play_video_h=480", "ds_play_video_layout=full", "ds_start_video=" + Today("yyyy-MM-dd"),
            "ds_end_video=" + DateTime.Now.AddDays(1).ToString("yyyy-MM-dd") }, b.Take(8));

        string list = admin.Get($"contents/{d}/wGetData.txt");
        foreach (string f in new[] { "file.json", "data.json", "b.txt" })
        {
            // The list holds absolute URLs built from the address the client called.
            Assert.Contains($"{Client.BaseUrl}contents/{d}/{f}", list);
        }
        Assert.Equal("param cannot be blank", admin.M("event", "publish"));
    }
}
