/*
 * Gives the account service's netapi32 partial methods their Windows bodies, each passing every
 * argument unchanged to an import of the export with the same name. Each import returns netapi32's
 * status code, zero on success, which callers have to check. Buffers handed back through out
 * parameters are allocated by netapi32 and must be released with NetApiBufferFree, never with
 * another allocator's free.
 */
using System.Runtime.InteropServices;

namespace ZalneRex.Setup;

/// <summary>
/// On Windows the partial methods forward to netapi32 itself.
/// </summary>
internal sealed partial class LocalAccountService
{
    private static partial uint NetApiBufferFree(nint buffer) => NativeNetApiBufferFree(buffer);
    /// <summary>
    /// resumeHandle is passed by reference so a caller can keep calling while the status says more
    /// data remains, each call resuming after the last entry returned.
    /// </summary>
    private static partial uint NetUserEnum(string? serverName, uint level, uint filter, out nint buffer, uint preferredMaximumLength, out int entriesRead, out int totalEntries, ref nint resumeHandle) =>
        NativeNetUserEnum(serverName, level, filter, out buffer, preferredMaximumLength, out entriesRead, out totalEntries, ref resumeHandle);
    private static partial uint NetUserGetLocalGroups(string? serverName, string userName, uint level, uint flags, out nint buffer, uint preferredMaximumLength, out int entriesRead, out int totalEntries) =>
        NativeNetUserGetLocalGroups(serverName, userName, level, flags, out buffer, preferredMaximumLength, out entriesRead, out totalEntries);
    /// <summary>
    /// The buffer is the caller's own structure at the given level; parameterError receives the
    /// index of the field netapi32 rejected when it reports an invalid parameter.
    /// </summary>
    private static partial uint NetUserAdd(string? serverName, uint level, nint buffer, out uint parameterError) =>
        NativeNetUserAdd(serverName, level, buffer, out parameterError);
    private static partial uint NetLocalGroupAddMembers(string? serverName, string groupName, uint level, nint buffer, uint totalEntries) =>
        NativeNetLocalGroupAddMembers(serverName, groupName, level, buffer, totalEntries);

    /// <summary>
    /// CharSet.Unicode marshals the strings as UTF-16, which these exports take; EntryPoint lets
    /// the imports carry a Native prefix so they do not clash with the partial methods.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "NetApiBufferFree")]
    private static extern uint NativeNetApiBufferFree(nint buffer);
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "NetUserEnum")]
    private static extern uint NativeNetUserEnum(string? serverName, uint level, uint filter, out nint buffer, uint preferredMaximumLength, out int entriesRead, out int totalEntries, ref nint resumeHandle);
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "NetUserGetLocalGroups")]
    private static extern uint NativeNetUserGetLocalGroups(string? serverName, string userName, uint level, uint flags, out nint buffer, uint preferredMaximumLength, out int entriesRead, out int totalEntries);
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "NetUserAdd")]
    private static extern uint NativeNetUserAdd(string? serverName, uint level, nint buffer, out uint parameterError);
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "NetLocalGroupAddMembers")]
    private static extern uint NativeNetLocalGroupAddMembers(string? serverName, string groupName, uint level, nint buffer, uint totalEntries);
}
