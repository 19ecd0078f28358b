using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Starts ForgeBrowser's own Main with --data-root on a UI thread of this process (under Xvfb) and
/// reaches the window's members by name on that thread, as its controls, menus and pages do.
/// </summary>
internal sealed class Browser : IDisposable
{
    public static readonly Type Type = Assembly.Load("ForgeBrowser").GetType("ForgeBrowser");
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public readonly string Data;
    public Form Form { get; private set; }
    // Mono's WindowsFormsSynchronizationContext posts through one control made on the first UI thread,
    // so every browser runs its Main, in turn, on that one thread, which lives as long as the tests.
    static readonly System.Collections.Concurrent.BlockingCollection<Action> ui = new System.Collections.Concurrent.BlockingCollection<Action>();
    static Browser() { var t = new Thread(() => { foreach (var work in ui.GetConsumingEnumerable()) work(); }) { IsBackground = true }; t.SetApartmentState(ApartmentState.STA); t.Start(); }
    readonly ManualResetEventSlim ended = new ManualResetEventSlim();

    public Browser(string data = null)
    {
        Data = data ?? Run.Folder();
        ui.Add(() => { try { Type.GetMethod("Main", All).Invoke(null, new object[] { new[] { "--data-root", Data } }); } finally { ended.Set(); } });
        Until(() => (Form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType() == Type && f.Visible && !f.IsDisposed)) != null);
        WaitFor(() => Current != null && Current.CoreWebView2 != null && Current.Source != null);
    }

    public T On<T>(Func<T> work) { return (T)Form.Invoke(work); }
    public void On(Action work) { Form.Invoke(work); }
    public object Call(string name, params object[] args) { return On(() => Type.GetMethod(name, All).Invoke(Form, args)); }
    public T Get<T>(string name) { var field = Type.GetField(name, All); return On(() => (T)(field != null ? field.GetValue(Form) : Type.GetProperty(name, All).GetValue(Form))); }
    public WebView2 Current { get { return Get<WebView2>("Current"); } }
    public string Status { get { return On(() => Get<Label>("status").Text); } }
    public void WaitFor(Func<bool> condition, int seconds = 20) { Until(() => On(condition), seconds); }

    /// <summary>Runs work, which opens a modal dialog, fills the dialog in and presses its button with that text.</summary>
    public void Answering(string button, Action work, Action<Form> fill = null)
    {
        var presser = new Thread(() => Until(() => Application.OpenForms.Cast<Form>().Any(f => f != Form && f.Visible && f.Modal &&
            (bool)f.Invoke((Func<bool>)(() => { var b = f.Controls.OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == button); if (b != null) { fill?.Invoke(f); b.PerformClick(); } return b != null; })))));
        presser.Start();
        work();
        presser.Join();
    }

    static void Until(Func<bool> condition, int seconds = 20)
    {
        // Application.OpenForms may change while another thread reads it; that read counts as "not yet".
        Func<bool> met = () => { try { return condition(); } catch (InvalidOperationException) { return false; } };
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !met(); Thread.Sleep(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("The browser did not reach the expected state.");
    }

    public void Dispose()
    {
        if (!Form.IsDisposed) On(() => { foreach (var owned in Form.OwnedForms) owned.Close(); Form.Close(); });
        ended.Wait(20000);
    }
}
