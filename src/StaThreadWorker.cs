/*
 * Runs a function on a new background STA thread that has the COM message filter registered, and
 * returns its result or exception as a task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

public static class StaThreadWorker
{
    public static Task<T> Run<T>(Func<T> func, CancellationToken ct = default)
    {
        // Asynchronous continuations stop awaiting code from running on the worker thread inside
        // TrySetResult, before the filter is revoked.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                OleMessageFilter.Register();
                var result = func();
                tcs.TrySetResult(result);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
            finally
            {
                try { OleMessageFilter.Revoke(); } catch { }
            }
        })
        { IsBackground = true };
        // Set before Start, because OleMessageFilter.Register refuses a thread that is not STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (ct.CanBeCanceled)
        {
            // Cancelling only completes the task as canceled. The thread keeps running func, and
            // its later TrySetResult is ignored.
            var registration = ct.Register(() => tcs.TrySetCanceled(ct));
            // Let go of the registration once the task ends, so a long-lived token keeps none.
            tcs.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        }
        return tcs.Task;
    }
}
