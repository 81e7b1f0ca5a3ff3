using System;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace SpookyDispatch;

/// <summary>The Rolodex window (the rolodex command): the people and their devices, with the edits the Rolodex page offers.</summary>
static class RolodexWindow
{
    public static void Show()
    {
        using var f = Make();
        f.ShowDialog();
    }

    /// <summary>The window, filled and wired; the edits go through the same routes as the page's.</summary>
    internal static Form Make()
    {
        var f = new Form { Text = "Your SPookY Rolodex", ClientSize = new Size(640, 480), StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 10) };
        Theme.Auto(f);
        f.Icon = Agent.LoadIcon();
        var tree = new TreeView { Left = 12, Top = 12, Width = 400, Height = 420, Name = "people", HideSelection = false };
        var status = new Label { Left = 12, Top = 440, Width = 616, Height = 32, Name = "status" };
        f.Controls.AddRange(new Control[] { tree, status });

        void Fill()
        {
            tree.Nodes.Clear();
            foreach (var (name, email, verified, devices) in Rolodex.People())
            {
                var person = tree.Nodes.Add(email, name + "  <" + email + ">" + (verified ? "" : "  (not verified yet)"));
                person.Tag = email;
                foreach (var (id, dname) in devices) person.Nodes.Add(id, dname + "  " + id).Tag = email + "\n" + id;
            }
            tree.ExpandAll();
            if (tree.Nodes.Count == 0) status.Text = "Your Rolodex is empty. People are added after you confirm a safety code with them.";
        }

        // The selected person's email and, for a device, its ID.
        (string Email, string Id) Picked()
        {
            var parts = (tree.SelectedNode?.Tag as string ?? "").Split('\n');
            return (parts[0], parts.Length > 1 ? parts[1] : "");
        }

        void Do(Func<string, (int, string)> route, object body)
        {
            var (code, json) = route(JsonSerializer.Serialize(body));
            using var doc = JsonDocument.Parse(json);
            status.Text = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : code == 200 ? "Done." : "That didn't work.";
            if (code == 200) Fill();
        }

        int y = 12;
        Button Add(string text, string name, Action click)
        {
            var b = new Button { Text = text, Left = 428, Top = y, Width = 200, Height = 36, Name = name };
            b.Click += (s, e) => click();
            f.Controls.Add(b);
            y += 46;
            return b;
        }
        Add("Add a person…", "add", () =>
        {
            var email = InputDialog.Ask("Add to your Rolodex", "Their email:", "", false);
            if (string.IsNullOrWhiteSpace(email)) return;
            var name = InputDialog.Ask("Add to your Rolodex", "Their name or organization:", "", false) ?? "";
            Do(RolodexPage.AddPerson, new { name, email });
        });
        Add("Rename…", "rename", () =>
        {
            var (email, _) = Picked();
            if (email == "") { status.Text = "Pick someone first."; return; }
            var name = InputDialog.Ask("Rename", "Their name or organization:", "", false);
            if (name != null) Do(RolodexPage.RenamePerson, new { email, name });
        });
        Add("Name this device…", "device", () =>
        {
            var (email, id) = Picked();
            if (id == "") { status.Text = "Pick one of their devices first."; return; }
            var name = InputDialog.Ask("Name a device", "What is device " + id + "? (for example: Sam's laptop)", "", false);
            if (name != null) Do(RolodexPage.NameDevice, new { email, id, name });
        });
        Add("Remove this device", "removedevice", () =>
        {
            var (email, id) = Picked();
            if (id == "") { status.Text = "Pick one of their devices first."; return; }
            Do(RolodexPage.RemoveDevice, new { email, id });
        });
        Add("Remove this person", "remove", () =>
        {
            var (email, _) = Picked();
            if (email == "") { status.Text = "Pick someone first."; return; }
            if (Msg.Show(f, "Take " + email + " and all their devices out of your Rolodex?", "SPookY", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                Do(RolodexPage.RemovePerson, new { email });
        });
        Fill();
        return f;
    }
}
