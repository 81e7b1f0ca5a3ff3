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
        while (!done.Wait(250))
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToList())
            {
                try { if (f.IsHandleCreated && f.Visible && (bool)f.Invoke(new Func<bool>(() => Answer(f)))) break; }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }
            if (Seen.Count > 200) break;
        }
        if (!done.Wait(60000)) throw new TimeoutException("still waiting; windows seen:\n" + string.Join("\n---\n", Seen));
        if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
        return result;
    }

    /// <summary>On the window's own thread: note what it says, and take the next step if it is this window's.</summary>
    bool Answer(Form f)
    {
        if (!f.Visible) return false;
        var text = f.Text + "\n" + string.Join("\n", All(f).Where(c => c is Label || c is TextBox || c is CheckBox).Select(c => c.Text));
        if (!Seen.Contains(text)) Seen.Add(text);
        if (_steps.Count == 0) return false;
        var (button, fill) = _steps.Peek();
        var b = All(f).OfType<Button>().FirstOrDefault(x => x.Visible && x.Text.Replace("&", "") == button);
        if (b == null) return false;
        _steps.Dequeue();
        fill?.Invoke(f);
        b.PerformClick();
        return true;
    }

    /// <summary>Garrolia's Main with these arguments.</summary>
    public int Main(params string[] args) =>
        Run(() => (int)typeof(SpookyDispatch.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { args })!);

    public string Said => string.Join("\n---\n", Seen);
}
