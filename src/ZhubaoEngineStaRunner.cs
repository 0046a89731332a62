/*
 * Runs one engine flow on a thread of its own in a single-threaded apartment, which the plugin's
 * COM object expects, so the UI thread stays free. The returned task ends when the flow does:
 * cancellation surfaces as OperationCanceledException, any other error as itself.
 */
namespace ZhuBaoTool;

internal static class ZhubaoEngineStaRunner
{
    public static Task RunAsync(Func<Task> body, CancellationToken token)
    {
        var done = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                token.ThrowIfCancellationRequested();
                body().GetAwaiter().GetResult();
                done.TrySetResult(null);
            }
            catch (OperationCanceledException)
            {
                done.TrySetCanceled(token);
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = "ZhubaoEngine",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }
}
