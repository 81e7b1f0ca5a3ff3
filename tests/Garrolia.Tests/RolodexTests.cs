using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SpookyDispatch;
using static Garrolia.Tests.Computer;
using Book = SpookyDispatch.Rolodex;

namespace Garrolia.Tests;

/// <summary>The Rolodex, cards and "me": the page's routes, the window and a backup, through Garrolia's own entries.</summary>
public class RolodexTests : IClassFixture<Computer>
{
    readonly Computer _c;
    public RolodexTests(Computer c) => _c = c;

    static string Msg(JsonElement j) => j.GetProperty("message").GetString()!;

    /// <summary>Someone's device confirmed by GarroliaLink: an entry in the one store.</summary>
    static byte[] DeviceOf(string name, string email)
    {
        var key = SpookyOpener.PublicOf(Guid.NewGuid().ToString("n"));
        Assert.True(global::Rolodex.Load());
        global::Rolodex.Add(name, email, key);
        global::Rolodex.Save();
        return key;
    }

    [Fact]
    public void PeopleAreAddedRenamedAndRemovedThroughThePageRoutes()
    {
        var s = new Screen();
        Assert.Equal(200, s.Route("POST", "/spooky/rolodex/add", new { name = "Ann", email = "Ann@Example.com" }).Status);
        Assert.Equal(409, s.Route("POST", "/spooky/rolodex/add", new { name = "Ann", email = "ann@example.com" }).Status);
        Assert.Equal(400, s.Route("POST", "/spooky/rolodex/add", new { name = "X", email = "not-an-email" }).Status);
        var key = DeviceOf("Ann", "ann@example.com");
        var id = global::DeviceKey.IdOf(key);

        var (_, people) = s.Route("GET", "/spooky/rolodex");
        var ann = people.GetProperty("people").EnumerateArray().First(p => p.GetProperty("email").GetString() == "ann@example.com");
        Assert.True(ann.GetProperty("verified").GetBoolean());
        Assert.Equal(id, ann.GetProperty("devices")[0].GetProperty("id").GetString());

        Assert.Equal(200, s.Route("POST", "/spooky/rolodex/rename", new { email = "ann@example.com", name = "Ann Lee" }).Status);
        Assert.Equal(200, s.Route("POST", "/spooky/rolodex/device", new { email = "ann@example.com", id, name = "Ann's laptop" }).Status);
        Assert.Equal(("Ann Lee", (id, "Ann's laptop")), (Book.People().Find(p => p.Email == "ann@example.com").Name, Book.DevicesOf("ann@example.com")[0]));
        Assert.Equal(404, s.Route("POST", "/spooky/rolodex/device", new { email = "ann@example.com", id = "0000-0000-0000", name = "x" }).Status);

        // The last device going leaves them in, not verified.
        Assert.Equal(200, s.Route("POST", "/spooky/rolodex/device/remove", new { email = "ann@example.com", id }).Status);
        Assert.True(Book.Has("ann@example.com"));
        Assert.False(Book.IsVerified("ann@example.com"));
        Assert.Equal(200, s.Route("POST", "/spooky/rolodex/remove", new { email = "ann@example.com" }).Status);
        Assert.False(Book.Has("ann@example.com"));
        Assert.Equal(404, s.Route("POST", "/spooky/rolodex/remove", new { email = "ann@example.com" }).Status);
    }

    [Fact]
    public void MyCardCarriesMeMyDevicesAndItsLink()
    {
        var s = new Screen();
        Assert.Equal(409, s.Route("GET", "/spooky/mycard").Status);
        Assert.Equal(200, s.Route("POST", "/spooky/me", new { name = "Sam", emails = new[] { "sam@example.com" } }).Status);
        var (status, card) = s.Route("GET", "/spooky/mycard");
        Assert.Equal(200, status);
        Assert.Equal("Sam", card.GetProperty("name").GetString());
        Assert.StartsWith("<", card.GetProperty("qr").GetString()!.TrimStart());
        var link = card.GetProperty("link").GetString()!;
        Assert.StartsWith(_c.Server + "/#card=", link);
        Assert.Equal("This computer", card.GetProperty("devices")[0].GetProperty("name").GetString());

        // My own card is refused; someone else's joins them to the Rolodex as not verified.
        var mine = link.Substring(link.IndexOf("#card=") + 6);
        Assert.Equal(409, s.Route("POST", "/spooky/rolodex/addcard", new { card = mine }).Status);
        string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var theirs = B64(Encoding.UTF8.GetBytes("SPOOKY2\nBob\nbob@example.com\nLaptop\tBob's\t" + B64(SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 }))));
        var (added, j) = s.Route("POST", "/spooky/rolodex/addcard", new { card = theirs });
        Assert.Equal(200, added);
        Assert.False(j.GetProperty("existed").GetBoolean());
        Assert.True(Book.Has("bob@example.com"));
        Assert.Equal(400, s.Route("POST", "/spooky/rolodex/addcard", new { card = "garbage" }).Status);
    }

    [Fact]
    public void ImportTakesPeopleFromAListPickedInTheDialog()
    {
        var csv = Path.Combine(Home, "people.csv");
        File.WriteAllText(csv, "Name,E-mail Address\nCara Diaz,cara@example.com\n\"Dee, Jr\",DEE@example.com\nNo Mail,\ncara again,Cara@Example.com\n");
        var s = new Screen().Pick(csv);
        var (status, j) = s.Route("POST", "/spooky/rolodex/import");
        Assert.Equal(200, status);
        Assert.StartsWith("2 people added to your Rolodex.", Msg(j));
        Assert.Contains("1 line had no email address", Msg(j));
        Assert.Equal("Dee, Jr", Book.People().Find(p => p.Email == "dee@example.com").Name);
    }

    [Fact]
    public void ABackupOpensAgainAndRefusesAnotherComputer()
    {
        DeviceOf("Eve", "eve@example.com");
        var blob = Book.MakeBackup(out int people);
        Assert.True(people >= 1);
        var file = Path.Combine(Home, "Rolodex.SPookY");
        File.WriteAllBytes(file, blob!);
        new Screen().Route("POST", "/spooky/rolodex/remove", new { email = "eve@example.com" });

        var s = new Screen().Click("OK");
        Assert.Equal(0, s.Main(file));
        Assert.Contains("Your Rolodex is back: 1 person added", s.Said);
        Assert.True(Book.IsVerified("eve@example.com"));

        // Sealed to another computer's node key: refused, the another-device page.
        var other = BitConverter.ToString(global::SpookyKeys.RecoveryCode.DeviceKey(global::SpookyKeys.RecoveryCode.New())).Replace("-", "").ToLowerInvariant();
        var foreign = Encoding.ASCII.GetBytes("SPKROL").Concat(SpookyStamp.AddSelfTag(SpookyOpener.SealToSelf(new byte[] { 91, 93 }, other), other)).ToArray();
        File.WriteAllBytes(file, foreign);
        Assert.Equal(1, new Screen().Main(file));
    }

    [Fact]
    public void BackupIsSavedWhereChosenThenUpdatedInPlace()
    {
        DeviceOf("Gia", "gia@example.com");
        var file = Path.Combine(Home, "stick", "Rolodex.SPookY");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var s = new Screen().Click("Save", f => Screen.All(f).OfType<ComboBox>().First(b => b.DropDownStyle == ComboBoxStyle.DropDown).Text = file);
        var (status, j) = s.Route("POST", "/spooky/rolodex/backup", new { update = false });
        Assert.Equal((200, "ok"), (status, j.GetProperty("ok").GetString()));
        Assert.StartsWith("SPKROL", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 6));
        Assert.True(new Screen().Route("GET", "/spooky/rolodex").Json.GetProperty("backup").GetProperty("reachable").GetBoolean());

        var before = File.ReadAllBytes(file);
        DeviceOf("Hugo", "hugo@example.com");
        Assert.Equal(200, new Screen().Route("POST", "/spooky/rolodex/backup", new { update = true }).Status);
        Assert.NotEqual(before, File.ReadAllBytes(file));
    }

    [Fact]
    public void TheRolodexWindowListsPeopleAndRemovesOne()
    {
        DeviceOf("Finn", "finn@example.com");
        string listed = "";
        var s = new Screen()
            .On("Your SPookY Rolodex", f =>
            {
                var tree = Screen.Named<TreeView>(f, "people");
                listed = string.Join("\n", tree.Nodes.Cast<TreeNode>().Select(n => n.Text + " / " + string.Join(", ", n.Nodes.Cast<TreeNode>().Select(d => d.Text))));
                tree.SelectedNode = tree.Nodes.Cast<TreeNode>().First(n => (string)n.Tag == "finn@example.com");
                Screen.Named<Button>(f, "remove").PerformClick();
            })
            .Click("Yes")
            .On("Your SPookY Rolodex", f => f.Close());
        Assert.Equal(0, s.Main("rolodex"));
        Assert.Contains("Finn  <finn@example.com> / ", listed);
        Assert.False(Book.Has("finn@example.com"));
    }
}
