/*
 * Lists and creates local Windows accounts through netapi32 calls. GetAccounts pages through
 * NetUserEnum and skips disabled and infrastructure accounts. It resolves each remaining name to a
 * SID and checks administrator membership with NetUserGetLocalGroups. CreateStandardAccount
 * validates input, calls NetUserAdd with a UserInfo1 built from unmanaged strings, and adds the
 * account to the built-in Users group. It then enumerates again to return the new entry. Every
 * unmanaged buffer is freed in a finally block: API-allocated buffers through NetApiBufferFree,
 * and the class's own allocations through FreeHGlobal.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ZalneRex.Setup;

internal sealed partial class LocalAccountService
{
    /// <summary>
    /// These values must equal the native Net API status codes and flags of the same names.
    /// </summary>
    private const uint NetApiSuccess = 0;
    private const uint ErrorMoreData = 234;
    private const uint ErrorMemberInAlias = 1378;
    private const uint FilterNormalAccount = 0x00000002;
    private const uint UserAccountDisabled = 0x00000002;
    private const uint UserScript = 0x00000001;
    private const uint UserNormalAccount = 0x00000200;
    private const uint UserPrivilegeUser = 1;
    private const uint LocalGroupIncludeIndirect = 1;
    /// <summary>
    /// The maximum value lets the API allocate a buffer as large as the data needs.
    /// </summary>
    private const uint MaxPreferredLength = uint.MaxValue;

    public IReadOnlyList<LocalAccount> GetAccounts()
    {
        // Group names are localized, so the built-in group's name is resolved from its well-known
        // SID instead of being hard-coded.
        var adminGroup = GetBuiltinGroupName("S-1-5-32-544");
        var accounts = new List<LocalAccount>();
        // A zero resume handle starts the enumeration. Each call advances it, and the loop repeats
        // while ErrorMoreData is returned.
        var resume = IntPtr.Zero;
        uint status;

        do
        {
            status = NetUserEnum(null, 1, FilterNormalAccount, out var buffer, MaxPreferredLength, out var entriesRead, out _, ref resume);
            if (status is not (NetApiSuccess or ErrorMoreData))
            {
                throw new Win32Exception((int)status, "Windows could not enumerate local user accounts.");
            }

            try
            {
                var structSize = Marshal.SizeOf<UserInfo1>();
                for (var index = 0; index < entriesRead; index++)
                {
                    // Entries are laid out contiguously, so entry n starts n struct sizes past the
                    // buffer start.
                    var item = Marshal.PtrToStructure<UserInfo1>(buffer + (index * structSize));
                    var userName = Marshal.PtrToStringUni(item.Name);
                    if (string.IsNullOrWhiteSpace(userName) || (item.Flags & UserAccountDisabled) != 0 || IsInfrastructureAccount(userName))
                    {
                        continue;
                    }

                    // Translate throws when the name can't be mapped, which ends the whole
                    // listing.
                    var sid = new NTAccount(Environment.MachineName, userName).Translate(typeof(SecurityIdentifier)).Value;
                    // Indirect membership counts as well. A failed group lookup yields an empty
                    // list, so the account is reported as non-admin.
                    var isAdmin = GetLocalGroups(userName).Contains(adminGroup, StringComparer.OrdinalIgnoreCase);
                    accounts.Add(new LocalAccount(userName, sid, isAdmin));
                }
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    _ = NetApiBufferFree(buffer);
                }
            }
        }
        while (status == ErrorMoreData);

        return accounts.OrderBy(account => account.UserName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// "defaultuser" has 11 characters, so userName[11..] is the suffix. "defaultuser" and
    /// "defaultuser0" are excluded, while "defaultuserX" is kept. An empty suffix passes All.
    /// </summary>
    private static bool IsInfrastructureAccount(string userName) =>
        userName.StartsWith("CodexSandbox", StringComparison.OrdinalIgnoreCase)
        || userName.Equals("DefaultAccount", StringComparison.OrdinalIgnoreCase)
        || (userName.StartsWith("defaultuser", StringComparison.OrdinalIgnoreCase) && userName[11..].All(char.IsDigit))
        || userName.Equals("WDAGUtilityAccount", StringComparison.OrdinalIgnoreCase);

    public LocalAccount CreateStandardAccount(string userName, string password)
    {
        if (string.IsNullOrWhiteSpace(userName) || userName.Length > 20)
        {
            throw new ArgumentException("The username must contain between 1 and 20 characters.", nameof(userName));
        }

        if (userName.IndexOfAny(['\\', '/', '[', ']', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>', '@', '"']) >= 0)
        {
            throw new ArgumentException("The username contains a character Windows does not allow.", nameof(userName));
        }

        if (password.Length < 8)
        {
            throw new ArgumentException("Use a password containing at least 8 characters.", nameof(password));
        }

        // UserInfo1 holds raw pointers, so the strings are copied into unmanaged memory and freed
        // once NetUserAdd returns. Unset struct fields stay zero.
        var userNamePtr = Marshal.StringToHGlobalUni(userName);
        var passwordPtr = Marshal.StringToHGlobalUni(password);
        var comment = Marshal.StringToHGlobalUni("ZalneRex child account");

        var info = new UserInfo1
        {
            Name = userNamePtr,
            Password = passwordPtr,
            Privilege = UserPrivilegeUser,
            Flags = UserScript | UserNormalAccount,
            Comment = comment
        };

        var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<UserInfo1>());
        uint status;
        uint parameterError;
        try
        {
            // false is passed because the target memory is fresh and holds nothing to release.
            Marshal.StructureToPtr(info, infoPtr, false);
            status = NetUserAdd(null, 1, infoPtr, out parameterError);
        }
        finally
        {
            Marshal.FreeHGlobal(infoPtr);
            Marshal.FreeHGlobal(comment);
            Marshal.FreeHGlobal(passwordPtr);
            Marshal.FreeHGlobal(userNamePtr);
        }

        if (status != NetApiSuccess)
        {
            // parameterError names the UserInfo1 field that NetUserAdd rejected.
            throw new Win32Exception((int)status, $"Windows could not create the account (field {parameterError}).");
        }

        var standardUsersGroup = GetBuiltinGroupName("S-1-5-32-545");
        var memberNamePtr = Marshal.StringToHGlobalUni($"{Environment.MachineName}\\{userName}");
        var member = new LocalGroupMembersInfo3 { DomainAndName = memberNamePtr };
        var memberPtr = Marshal.AllocHGlobal(Marshal.SizeOf<LocalGroupMembersInfo3>());
        try
        {
            Marshal.StructureToPtr(member, memberPtr, false);
            status = NetLocalGroupAddMembers(null, standardUsersGroup, 3, memberPtr, 1);
        }
        finally
        {
            Marshal.FreeHGlobal(memberPtr);
            Marshal.FreeHGlobal(memberNamePtr);
        }

        // ErrorMemberInAlias is accepted, so an account that is already a member does not fail. If
        // this throws, the account still exists.
        if (status is not (NetApiSuccess or ErrorMemberInAlias))
        {
            throw new Win32Exception((int)status, "The account was created, but it could not be added to the standard Users group.");
        }

        // The result comes from GetAccounts. A created name that the infrastructure filter
        // excludes makes Single throw.
        return GetAccounts().Single(account => string.Equals(account.UserName, userName, StringComparison.OrdinalIgnoreCase));
    }

    private static IReadOnlyList<string> GetLocalGroups(string userName)
    {
        // Level 0 returns group names only.
        var status = NetUserGetLocalGroups(null, userName, 0, LocalGroupIncludeIndirect, out var buffer, MaxPreferredLength, out var entriesRead, out _);
        if (status != NetApiSuccess)
        {
            // Failure yields an empty list instead of an exception.
            return [];
        }
        try
        {
            var names = new List<string>();
            var structSize = Marshal.SizeOf<LocalGroupUsersInfo0>();
            for (var index = 0; index < entriesRead; index++)
            {
                var item = Marshal.PtrToStructure<LocalGroupUsersInfo0>(buffer + index * structSize);
                var name = Marshal.PtrToStringUni(item.Name);
                if (name is not null)
                {
                    names.Add(name);
                }
            }
            return names;
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                _ = NetApiBufferFree(buffer);
            }
        }
    }

    private static string GetBuiltinGroupName(string sid)
    {
        var account = (NTAccount)new SecurityIdentifier(sid).Translate(typeof(NTAccount));
        // Strips the domain prefix, so "BUILTIN\Administrators" becomes "Administrators".
        return account.Value[(account.Value.IndexOf('\\') + 1)..];
    }

    [LibraryImport("netapi32.dll")]
    private static partial uint NetApiBufferFree(nint buffer);
    /// <summary>
    /// UTF-16 marshalling matches the wide-character Net API entry points.
    /// </summary>
    [LibraryImport("netapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint NetUserEnum(string? serverName, uint level, uint filter, out nint buffer, uint preferredMaximumLength, out int entriesRead, out int totalEntries, ref nint resumeHandle);
    [LibraryImport("netapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint NetUserGetLocalGroups(string? serverName, string userName, uint level, uint flags, out nint buffer, uint preferredMaximumLength, out int entriesRead, out int totalEntries);
    [LibraryImport("netapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint NetUserAdd(string? serverName, uint level, nint buffer, out uint parameterError);
    [LibraryImport("netapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint NetLocalGroupAddMembers(string? serverName, string groupName, uint level, nint buffer, uint totalEntries);

    /// <summary>
    /// Each struct holds a single string pointer, matching the level 0 and level 3 entry layouts.
    /// </summary>
    private struct LocalGroupUsersInfo0 { public nint Name; }
    private struct LocalGroupMembersInfo3 { public nint DomainAndName; }

    /// <summary>
    /// Field order and types must match the native level-1 user record, since it is copied with
    /// PtrToStructure and StructureToPtr. String fields are raw pointers whose memory the caller
    /// manages.
    /// </summary>
    private struct UserInfo1
    {
        public nint Name;
        public nint Password;
        public uint PasswordAge;
        public uint Privilege;
        public nint HomeDirectory;
        public nint Comment;
        public uint Flags;
        public nint ScriptPath;
    }
}
