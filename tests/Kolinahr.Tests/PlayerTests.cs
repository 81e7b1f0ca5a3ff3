using System.Windows.Forms;
using SpookyPlayer;
using static Kolinahr.Tests.Computer;

namespace Kolinahr.Tests;

/// <summary>The player window and its jobs, on the real forms under Mono.</summary>
public class PlayerTests : IClassFixture<Computer>
{
    readonly Computer _c;
    public PlayerTests(Computer c) => _c = c;

    static StreamPlayer? Player(PlayerForm f) => Field<StreamPlayer?>(f, "_player");

    [Fact]
    public void PlaysASealedSongAndItsControlsWork() => OnUi(() =>
    {
        using var form = new PlayerForm(_c.Song);
        form.Show();
        PumpUntil(() => Player(form)?.Elapsed > TimeSpan.FromMilliseconds(300));
        var list = Field<ListBox>(form, "_list");
        var now = Field<Label>(form, "_nowPlaying");
        Assert.Equal(new[] { "second", "song" }, list.Items.Cast<string>());
        Assert.Equal("▶  song", now.Text);

        var pp = Field<Button>(form, "_playPause");
        pp.PerformClick();
        Assert.True(Player(form)!.IsPaused);
        Assert.Equal("Play", pp.Text);
        pp.PerformClick();
        Assert.Equal("Pause", pp.Text);

        // Let go in the middle of the position bar: playback jumps to about half way.
        ReleaseAt(Field<SpookyBar>(form, "_position"), Field<SpookyBar>(form, "_position").Width / 2);
        PumpUntil(() => Player(form)!.Elapsed >= TimeSpan.FromSeconds(2.5));
        ReleaseAt(Field<SpookyBar>(form, "_volume"), 13);
        Assert.Equal(0, Field<int>(Player(form)!, "_volume"));

        Field<Button>(form, "_next").PerformClick();
        Assert.Equal("▶  second", now.Text);
        Field<Button>(form, "_prev").PerformClick();
        Assert.Equal("▶  song", now.Text);

        var shuffle = Field<Button>(form, "_shuffleBtn");
        var repeat = Field<Button>(form, "_repeatBtn");
        shuffle.PerformClick();
        Assert.Equal("On", shuffle.Text);
        repeat.PerformClick(); Assert.Equal("One", repeat.Text);
        repeat.PerformClick(); Assert.Equal("Playlist", repeat.Text);
        repeat.PerformClick(); Assert.Equal("Off", repeat.Text);

        // Removing the playing song from the list stops it; the file stays.
        list.SelectedIndex = 1;
        list.ContextMenuStrip!.Items[0].PerformClick();
        Assert.Equal(new[] { "second" }, list.Items.Cast<string>());
        Assert.Null(Player(form));
        Assert.True(File.Exists(_c.Song));
    });

    [Fact]
    public void AddMediaTakesASongPickedInTheDialog() => OnUi(() =>
    {
        using var form = new PlayerForm();
        form.Show();
        Pump(200);
        var list = Field<ListBox>(form, "_list");
        int before = list.Items.Count;
        // While the dialog is up, type the file's path into it and press Open.
        var timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (_, __) =>
        {
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
            var all = new List<Control>();
            void Walk(Control c) { foreach (Control k in c.Controls) { all.Add(k); Walk(k); } }
            if (dlg != null) Walk(dlg);
            var name = all.OfType<ComboBox>().FirstOrDefault(b => b.DropDownStyle == ComboBoxStyle.DropDown);
            var open = all.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Open");
            if (name == null || open == null) return;
            timer.Stop();
            name.Text = _c.Third;
            open.PerformClick();
        };
        timer.Start();
        Field<Button>(form, "_add").PerformClick();
        Assert.Equal(before + 1, list.Items.Count);
        Assert.Equal("third", list.Items[before]);
        Assert.StartsWith("Added 1 track(s)", Field<Label>(form, "_status").Text);
    });

    [Fact]
    public void VideoWindowPlaysASealedVideo() => OnUi(() =>
    {
        Assert.True(PlayerForm.IsVideoFile(_c.Video));
        var vw = PlayerForm.OpenVideo(_c.Video)!;
        var mp = Field<LibVLCSharp.Shared.MediaPlayer>(vw, "_mp");
        PumpUntil(() => mp.Time > 200);
        Assert.Equal("clip.webm", vw.Text);
        Assert.True(mp.IsPlaying);
        vw.Close();
    });
}
