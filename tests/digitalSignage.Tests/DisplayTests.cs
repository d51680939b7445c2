using Xunit;

namespace digitalSignage.Tests;

public class DisplayTests
{
    [Fact]
    public void Displays_are_saved_listed_and_deleted()
    {
        var admin = Client.Admin();
        // The unique name keeps displays left by other runs out of the name filter.
        string name = Client.Unique("Lobby");
        string id = admin.CreateDisplay(name);
        string spare = admin.CreateDisplay(name + "-spare", is_in_use: 0);

        // Saving with an existing id updates that display rather than adding one.
        Assert.Equal("ok", admin.M("display", "s", new { id, name = name + "-main", directory = name + "-dir", is_in_use = 1 }));
        var rows = admin.Rows("display", "l", new { name });
        // Both "-main" and "-spare" contain the name, so the name filter matches on part of the
        // name.
        Assert.Equal(2, rows.Count);
        // Filtering by name also matches the directory text, because no display name contains
        // "-dir".
        Assert.Equal(name + "-main", (string?)Assert.Single(admin.Rows("display", "l", new { name = name + "-dir" }), r => (string?)r!["id"] == id)!["name"]);
        Assert.Equal(id, (string?)Assert.Single(admin.Rows("display", "l", new { directory = name + "-dir" }))!["id"]);

        // The spare was saved with is_in_use 0, so only the main display is listed.
        var in_use = admin.Rows("display", "is_in_use", new { name });
        Assert.Equal(id, (string?)Assert.Single(in_use)!["id"]);

        Assert.Equal("ok", admin.M("display", "d", new { id = spare }));
        Assert.Equal(id, (string?)Assert.Single(admin.Rows("display", "l", new { name }))!["id"]);
    }

    [Fact]
    public void Display_actions_refuse_blank_ids_missing_records_and_non_admins()
    {
        var admin = Client.Admin();
        // A blank id is refused before the record is looked up; a random id then gives "does not
        // exist".
        Assert.Equal("ID cannot be blank", admin.M("display", "d", new { name = "x" }));
        Assert.Equal("The record does not exist", admin.M("display", "d", new { id = Guid.NewGuid() }));
        Assert.Equal("access_deny", Client.NonAdmin().M("display", "l"));
        Assert.Equal("access_deny", new Client().M("display", "s", new { name = "x" }));
    }
}
