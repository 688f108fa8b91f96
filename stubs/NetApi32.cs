// Stand-in for Windows' netapi32 (local accounts), compiled only on non-Windows builds. It gives
// LocalAccountService's five partial methods real behaviour over accounts kept in Mono's
// emulated registry: HKEY_LOCAL_MACHINE\SAM\Accounts\<name> with values UserName, Sid, Flags,
// Comment and Groups (the local groups the account is in). New accounts get SIDs of this
// machine from RID 1001 up. Buffers are laid out as the structs in LocalAccountService, one
// block a call, which NetApiBufferFree frees.
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZalneRex.Setup;

internal sealed partial class LocalAccountService
{
    private const uint NerrUserNotFound = 2221;
    private const uint NerrUserExists = 2224;
    private const uint ErrorNoSuchMember = 1387;
    private const string AccountsPath = @"SAM\Accounts";
    private const string MachineSidPrefix = "S-1-5-21-1004336348-1177238915-682003330-";

    private static partial uint NetApiBufferFree(nint buffer)
    {
        Marshal.FreeHGlobal(buffer);
        return NetApiSuccess;
    }

    /// <summary>Every account in one page.</summary>
    private static partial uint NetUserEnum(string? serverName, uint level, uint filter, out nint buffer, uint preferredMaximumLength, out int entriesRead, out int totalEntries, ref nint resumeHandle)
    {
        using RegistryKey accounts = Registry.LocalMachine.CreateSubKey(AccountsPath);
        var rows = new List<(string[] Strings, uint Flags)>();
        foreach (string name in accounts.GetSubKeyNames())
        {
            using RegistryKey account = accounts.OpenSubKey(name)!;
            uint flags = Convert.ToUInt32(account.GetValue("Flags", 0));
            if ((filter & FilterNormalAccount) == 0 || (flags & UserNormalAccount) != 0)
            {
                rows.Add(([account.GetValue("UserName") as string ?? name, account.GetValue("Comment") as string ?? ""], flags));
            }
        }

        buffer = Pack(rows.Select(row => row.Strings).ToArray(), (strings, index) => new UserInfo1 { Name = strings[0], Comment = strings[1], Flags = rows[index].Flags });
        entriesRead = totalEntries = rows.Count;
        return NetApiSuccess;
    }

    /// <summary>
    /// Windows' NetUserGetLocalGroups also lists groups reached through other groups when flags
    /// asks for them; this stub ignores flags and returns only the stored Groups.
    /// </summary>
    private static partial uint NetUserGetLocalGroups(string? serverName, string userName, uint level, uint flags, out nint buffer, uint preferredMaximumLength, out int entriesRead, out int totalEntries)
    {
        using RegistryKey? account = Registry.LocalMachine.OpenSubKey(AccountsPath + "\\" + userName);
        string[] groups = account?.GetValue("Groups") as string[] ?? [];
        buffer = account is null ? IntPtr.Zero : Pack(groups.Select(group => new[] { group }).ToArray(), (strings, _) => new LocalGroupUsersInfo0 { Name = strings[0] });
        entriesRead = totalEntries = groups.Length;
        return account is null ? NerrUserNotFound : NetApiSuccess;
    }

    /// <summary>
    /// Windows' NetUserAdd sets the password carried in the USER_INFO_1 buffer; this stub never
    /// reads it, so no password is stored and any password passes here.
    /// </summary>
    private static partial uint NetUserAdd(string? serverName, uint level, nint buffer, out uint parameterError)
    {
        parameterError = 0;
        var info = Marshal.PtrToStructure<UserInfo1>(buffer);
        string userName = Marshal.PtrToStringUni(info.Name)!;
        using RegistryKey accounts = Registry.LocalMachine.CreateSubKey(AccountsPath);
        if (accounts.GetSubKeyNames().Contains(userName, StringComparer.OrdinalIgnoreCase))
        {
            return NerrUserExists;
        }

        int rid = accounts.GetSubKeyNames()
            .Select(name => { using RegistryKey account = accounts.OpenSubKey(name)!; return account.GetValue("Sid") as string ?? ""; })
            .Where(sid => sid.StartsWith(MachineSidPrefix, StringComparison.Ordinal))
            .Select(sid => int.Parse(sid.Substring(MachineSidPrefix.Length)))
            .DefaultIfEmpty(1000)
            .Max() + 1;
        using RegistryKey created = accounts.CreateSubKey(userName);
        created.SetValue("UserName", userName);
        created.SetValue("Sid", MachineSidPrefix + rid);
        created.SetValue("Flags", (int)info.Flags, RegistryValueKind.DWord);
        created.SetValue("Comment", Marshal.PtrToStringUni(info.Comment) ?? "");
        created.SetValue("Groups", Array.Empty<string>(), RegistryValueKind.MultiString);
        return NetApiSuccess;
    }

    /// <summary>
    /// Windows fails with NERR_GroupNotFound when the local group does not exist; this stub records
    /// any group name, and it looks the member up only by the part of its name after the backslash.
    /// </summary>
    private static partial uint NetLocalGroupAddMembers(string? serverName, string groupName, uint level, nint buffer, uint totalEntries)
    {
        for (int index = 0; index < totalEntries; index++)
        {
            var member = Marshal.PtrToStructure<LocalGroupMembersInfo3>(buffer + index * Marshal.SizeOf<LocalGroupMembersInfo3>());
            string name = Marshal.PtrToStringUni(member.DomainAndName)!;
            using RegistryKey? account = Registry.LocalMachine.OpenSubKey(AccountsPath + "\\" + name.Substring(name.IndexOf('\\') + 1), true);
            if (account is null)
            {
                return ErrorNoSuchMember;
            }

            string[] groups = account.GetValue("Groups") as string[] ?? [];
            if (groups.Contains(groupName, StringComparer.OrdinalIgnoreCase))
            {
                return ErrorMemberInAlias;
            }

            account.SetValue("Groups", groups.Append(groupName).ToArray(), RegistryValueKind.MultiString);
        }

        return NetApiSuccess;
    }

    /// <summary>One struct a row, then the rows' strings, in one block.</summary>
    private static nint Pack<T>(string[][] rows, Func<nint[], int, T> build) where T : struct
    {
        int structSize = Marshal.SizeOf<T>();
        nint buffer = Marshal.AllocHGlobal(rows.Length * structSize + rows.Sum(row => row.Sum(text => (text.Length + 1) * 2)) + 1);
        nint next = buffer + rows.Length * structSize;
        for (int index = 0; index < rows.Length; index++)
        {
            nint[] strings = rows[index].Select(text =>
            {
                nint at = next;
                Marshal.Copy((text + "\0").ToCharArray(), 0, at, text.Length + 1);
                next += (text.Length + 1) * 2;
                return at;
            }).ToArray();
            Marshal.StructureToPtr(build(strings, index), buffer + index * structSize, false);
        }

        return buffer;
    }
}
