/*
 * Installs a COM message filter on the calling STA thread so that outgoing COM calls a busy server
 * rejects are retried. StaThreadWorker registers it when each worker thread starts and revokes it
 * when the work ends.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

internal sealed class OleMessageFilter : IOleMessageFilter
{
    [DllImport("Ole32.dll")]
    private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

    public static void Register()
    {
        // The filter is per thread and needs a single-threaded apartment, so a non-STA caller is
        // refused before anything is registered.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            throw new COMException("Message filter requires STA thread.");
        CoRegisterMessageFilter(new OleMessageFilter(), out var _);
    }

    public static void Revoke()
    {
        // Passing null leaves the thread with no filter. Both calls discard the previous filter
        // handed back.
        CoRegisterMessageFilter(null, out var _);
    }

    int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo) => 0; // SERVERCALL_ISHANDLED

    int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
    {
        // Retry rejected calls generously
        return dwRejectType == 2 /*SERVERCALL_RETRYLATER*/ ? 99 : -1;
    }

    int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
    {
        // Allow message processing during pending
        return 2; // PENDINGMSG_WAITDEFPROCESS
    }
}
