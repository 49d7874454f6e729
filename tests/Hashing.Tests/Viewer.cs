using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace Hashing.Tests;

/// <summary>
/// Drives a <see cref="MainForm"/> as the program runs it: created with command-line arguments, shown, and
/// pumped on a thread of its own; private members are reached by name.
/// </summary>
public sealed class Viewer : IDisposable
{
    public MainForm Form { get; }

    private Viewer(string[] args)
    {
        Form = new MainForm(args);
        Form.Show();
        // The body runs only once the form has a handle.
        Until(() => Form.IsHandleCreated);
    }

    /// <summary>
    /// Runs <paramref name="body"/> with a viewer started with <paramref name="args"/> on a UI thread.
    /// </summary>
    public static void Run(string[] args, Action<Viewer> body) => OnUiThread(() =>
    {
        using Viewer viewer = new(args);
        // The body starts after the arguments have finished loading.
        viewer.Until(() => !viewer.Get<bool>("busy"));
        body(viewer);
    });

    // Mono's WindowsFormsSynchronizationContext posts through one static control made on the first thread that
    // uses it: every viewer runs on that one thread, or the program's continuations never run.
    private static readonly BlockingCollection<Action> work = new();

    static Viewer()
    {
        // One consuming thread runs every body in turn. It is STA, as the clipboard and drag and
        // drop require.
        Thread thread = new(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void OnUiThread(Action body)
    {
        Exception error = null;
        using ManualResetEventSlim done = new();
        work.Add(() =>
        {
            try
            {
                // Set for each body, so continuations the program posts come back to this thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                body();
            }
            catch (Exception e)
            {
                // Caught so that done is always set; rethrown on the caller with its original
                // stack trace.
                error = e;
            }
            done.Set();
        });
        // Blocks the caller, so a body that calls OnUiThread waits forever: the one thread is
        // already busy.
        done.Wait();
        if (error != null)
            ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Pumps messages until <paramref name="condition"/> holds; false after the timeout.
    /// </summary>
    public bool Until(Func<bool> condition, int milliseconds = 15000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > milliseconds)
                return false;
            Application.DoEvents();
            Thread.Sleep(5);
        }
        // One more pump once the condition holds, so whatever it set off gets handled.
        Application.DoEvents();
        return true;
    }

    /// <summary>
    /// Pumps messages for a while.
    /// </summary>
    public void Idle(int milliseconds = 300) => Until(() => false, milliseconds);

    /// <summary>
    /// Waits until no image is loading.
    /// </summary>
    public bool Loaded() => Until(() => !Get<bool>("busy"));

    public T Get<T>(string field) => (T)Field(field).GetValue(Form);

    public void Set(string field, object value) => Field(field).SetValue(Form, value);

    public object Call(string method, params object[] args) =>
        typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Form, args);

    /// <summary>
    /// Presses a key as the form's dialog-key handling receives it.
    /// </summary>
    public void Key(Keys keys)
    {
        Call("ProcessDialogKey", keys);
        // Lets the key's effects be handled before the next step.
        Idle(100);
    }

    public string Log => Get<TextBox>("logTextBox").Text;

    /// <summary>
    /// What the image panel shows.
    /// </summary>
    public Bitmap Shot()
    {
        ImagePanel panel = Get<ImagePanel>("imagePanel");
        Bitmap bitmap = new(panel.Width, panel.Height);
        panel.DrawToBitmap(bitmap, new Rectangle(Point.Empty, panel.Size));
        return bitmap;
    }

    public void Dispose()
    {
        Form.Close();
        Form.Dispose();
        // Pumps so that closing finishes before the next viewer starts on this thread.
        Application.DoEvents();
    }

    private static FieldInfo Field(string name) => typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
}
