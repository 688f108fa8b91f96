using ZalneRex.Agent;
using ZalneRex.Core.Licensing;
using ZalneRex.Core.Models;
using ZalneRex.Setup;

namespace ZalneRex;

internal static class Program
{
    /// <summary>
    /// One agent pass: the stored licence, the policy file and the local accounts give each
    /// user's browser policies. --remove-browser-policies removes all that ZalneRex wrote.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Contains("--remove-browser-policies"))
        {
            ChromeFamilyPolicy.RemoveAllPolicies();
            return 0;
        }

        DeviceLicense? license = DeviceLicenseStore.Load();
        if (license is null)
        {
            Console.Error.WriteLine("This PC is not connected to ZalneRex. Connect it in ZalneRex Administrator first.");
            return 1;
        }

        ChromeFamilyPolicy.Synchronize(license, PolicyFile.Load().ChildProfiles, new LocalAccountService().GetAccounts().Select(account => account.Sid));
        return 0;
    }
}
