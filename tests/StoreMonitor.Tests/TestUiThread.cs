using System.Windows.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StoreMonitor.Tests;

/// <summary>
/// The one thread with a Windows Forms message loop for tests that need the form's awaits to come
/// back to a UI thread. Under Mono only the first thread that runs a message loop gets its timers and
/// posted messages, so every such test in this project must share this thread.
/// </summary>
internal static class TestUiThread
{
    internal static readonly Lazy<SynchronizationContext> Context = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.SetResult(context);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    /// <summary>Runs the body on the UI thread and waits for it; rethrows what it threw.</summary>
    public static void Run(Func<Task> body, int timeoutSeconds = 90)
    {
        var done = new TaskCompletionSource<bool>();
        Context.Value.Post(async _ =>
        {
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception exception)
            {
                done.SetException(exception);
            }
        }, null);
        Assert.True(Task.WaitAny([done.Task], TimeSpan.FromSeconds(timeoutSeconds)) == 0, "UI thread did not finish");
        done.Task.GetAwaiter().GetResult();
    }
}
