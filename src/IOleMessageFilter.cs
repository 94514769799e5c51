/*
 * Declares a COM interface with three callbacks covering incoming calls, retries of rejected calls
 * and pending messages.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[ComImport]
[Guid("00000016-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IOleMessageFilter
{
    /// <summary>
    /// PreserveSig makes each method return its raw int status code instead of having it turned
    /// into an exception.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
}
