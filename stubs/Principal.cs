// Stand-in for Windows' account names and SIDs (System.Security.Principal), compiled only on
// non-Windows builds: Mono cannot map a local account name to a SID, and WindowsIdentity.User
// throws there. Accounts are read from HKEY_LOCAL_MACHINE\SAM\Accounts\<name> (value Sid) in
// Mono's emulated registry, where the netapi32 stand-in keeps them; the built-in groups
// Administrators and Users have their well-known SIDs, the only SIDs mapped back to names.
// Only the members the code calls.
using Microsoft.Win32;

namespace System.Security.Principal;

internal abstract class IdentityReference
{
    private static readonly Dictionary<string, string> BuiltinGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        ["S-1-5-32-544"] = "Administrators",
        ["S-1-5-32-545"] = "Users"
    };

    public abstract string Value { get; }

    public IdentityReference Translate(Type targetType)
    {
        if (this is SecurityIdentifier && BuiltinGroups.TryGetValue(Value, out string? group))
        {
            return new NTAccount("BUILTIN", group);
        }

        string name = Value.Substring(Value.IndexOf('\\') + 1);
        if (this is NTAccount && (BuiltinGroups.FirstOrDefault(pair => string.Equals(pair.Value, name, StringComparison.OrdinalIgnoreCase)).Key ?? SidOf(name)) is { } sid)
        {
            return new SecurityIdentifier(sid);
        }

        throw new IdentityNotMappedException($"Some or all identity references could not be translated: {Value}.");
    }

    internal static string? SidOf(string userName)
    {
        using RegistryKey? account = Registry.LocalMachine.OpenSubKey(@"SAM\Accounts\" + userName);
        return account?.GetValue("Sid") as string;
    }
}

internal sealed class NTAccount(string domainName, string accountName) : IdentityReference
{
    public override string Value { get; } = domainName + "\\" + accountName;
}

internal sealed class SecurityIdentifier(string sddlForm) : IdentityReference
{
    public override string Value { get; } = sddlForm;
}

internal sealed class WindowsIdentity
{
    /// <summary>Null when the current user has no account in the emulated registry.</summary>
    public SecurityIdentifier? User { get; private set; }

    public static WindowsIdentity GetCurrent() =>
        new() { User = IdentityReference.SidOf(Environment.UserName) is { } sid ? new SecurityIdentifier(sid) : null };
}
