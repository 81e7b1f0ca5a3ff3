using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace Garrolia.Tests;

/// <summary>
/// Runs Garrolia's own code on a UI thread and answers its windows as a person would: each step waits for
/// a window with a button of that text, notes what the window says, fills what it is told to, and clicks.
/// </summary>
public sealed class Screen
{
    readonly Queue<(string Button, Action<Form>? Fill)> _steps = new();
    public readonly List<string> Seen = new();

    public Screen Click(string button, Action<Form>? fill = null) { _steps.Enqueue((button, fill)); return this; }

    /// <summary>A step on the window with this title that isn't a button: it's done to the window itself.</summary>
    public Screen On(string title, Action<Form> act) { _steps.Enqueue(("\u0001" + title, act)); return this; }

    public static List<Control> All(Control c) { var l = new List<Control>(); foreach (Control k in c.Controls) { l.Add(k); l.AddRange(All(k)); } return l; }

    public static T Named<T>(Form f, string name) where T : Control => All(f).OfType<T>().First(c => c.Name == name);

    // Mono's Windows Forms wants one UI thread for the whole process: every test's windows open on it.
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();
    static Screen()
    {
        var ui = new Thread(() => { foreach (var w in Work.GetConsumingEnumerable()) w(); }) { IsBackground = true, Name = "UI" };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    /// <summary>The body's result, once every window it opened was answered (windows on any thread).</summary>
    public T Run<T>(Func<T> body)
    {
        T result = default!;
        Exception? err = null;
        var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { result = body(); } catch (Exception e) { err = e; }
            done.Set();
        });
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (!done.Wait(250) && DateTime.UtcNow < deadline)
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToList())
            {
                // Read and decided on the window's own thread; the step itself is left to it without
                // waiting, since a click may open another modal window.
                try
                {
                    if (!f.IsHandleCreated || !f.Visible) continue;
                    var act = (Action?)f.Invoke(new Func<Action?>(() => Answer(f)));
                    if (act != null) { f.BeginInvoke(act); break; }
                }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }
        }
        if (!done.IsSet) throw new TimeoutException("still waiting; windows seen:\n" + string.Join("\n---\n", Seen));
        if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
        return result;
    }

    /// <summary>On the window's own thread: note what it says, and hand back the next step if it is this window's.</summary>
    Action? Answer(Form f)
    {
        if (!f.Visible || f.IsDisposed) return null;
        var text = f.Text + "\n" + string.Join("\n", All(f).Where(c => c is Label || c is TextBox || c is CheckBox).Select(c => c.Text));
        lock (Seen) if (!Seen.Contains(text)) Seen.Add(text);
        if (_steps.Count == 0) return null;
        var (button, fill) = _steps.Peek();
        if (button.StartsWith("\u0001"))
        {
            if (f.Text != button.Substring(1)) return null;
            _steps.Dequeue();
            return () => fill!(f);
        }
        var b = All(f).OfType<Button>().FirstOrDefault(x => x.Visible && x.Text.Replace("&", "") == button);
        if (b == null) return null;
        _steps.Dequeue();
        return () => { fill?.Invoke(f); b.PerformClick(); };
    }

    /// <summary>Garrolia's Main with these arguments.</summary>
    public int Main(params string[] args) =>
        Run(() => (int)typeof(SpookyDispatch.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { args })!);

    public string Said => string.Join("\n---\n", Seen);

    /// <summary>A route of the agent's web API, as the agent hands it on.</summary>
    public (int Status, System.Text.Json.JsonElement Json) Route(string method, string target, object? body = null)
    {
        var (status, json) = Run(() => SpookyDispatch.WebSend.Handle(method, target, body == null ? "" : System.Text.Json.JsonSerializer.Serialize(body)))!.Value;
        return (status, System.Text.Json.JsonDocument.Parse(json).RootElement.Clone());
    }

    /// <summary>Types a path into Mono's file dialog and opens it.</summary>
    public Screen Pick(string path) => Click("Open", f => All(f).OfType<ComboBox>().First(b => b.DropDownStyle == ComboBoxStyle.DropDown).Text = path);
}
