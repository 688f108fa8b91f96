/*
 * Tests the agent's browser policy synchronisation, its start-up without a licence and the local
 * account service against the registry and files of the test environment. Each class's constructor
 * runs before every test and puts that shared state back: AgentTests empties the ZalneRex and
 * policy keys, gives two user SIDs a profile path and seeds the signed-in user with browser
 * settings of its own, which ZalneRex must leave alone or restore. The signed-out user's settings
 * live only in a hive file, loaded under HKEY_USERS just for the checks.
 */
using System.ComponentModel;
using Microsoft.Win32;
using ZalneRex.Agent;
using ZalneRex.Core.Licensing;
using ZalneRex.Core.Models;
using ZalneRex.Setup;

public class AgentTests
{
    private const string SignedIn = "S-1-5-21-7-7-7-1101";
    private const string SignedOut = "S-1-5-21-7-7-7-1102";
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\";
    private const string ChromeList = @"Software\Policies\Google\Chrome\ExtensionInstallForcelist";
    private const string EdgeList = @"Software\Policies\Microsoft\Edge\ExtensionInstallForcelist";
    /// <summary>
    /// The force-install entry expected for Chrome; its extension id also names the policy key in
    /// ChromeSettings.
    /// </summary>
    private const string ChromeEntry = "paapglecanmcfaggkgcjnjfefekjkpdo;https://clients2.google.com/service/update2/crx";
    private const string ChromeSettings = @"Software\Policies\Google\Chrome\3rdparty\extensions\paapglecanmcfaggkgcjnjfefekjkpdo\policy";
    /// <summary>
    /// A force-install entry not written by ZalneRex, which every test expects to survive.
    /// </summary>
    private const string OtherEntry = "otherextensionid;https://example.com/crx";
    private static readonly DeviceLicense License = new() { ServerUrl = "http://127.0.0.1:5080/", LicenseToken = "token-1" };
    private readonly string _hiveFile;

    public AgentTests()
    {
        TestEnvironment.Reset();
        Registry.Users.DeleteSubKeyTree(SignedIn, false);
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\ZalneRex", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\Policies", false);
        Registry.LocalMachine.DeleteSubKeyTree(ProfileList.TrimEnd('\\'), false);
        // The signed-out user has only a hive file: an empty archive for the reg.exe stand-in.
        string profileFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalnerex-profile-" + Guid.NewGuid().ToString("N"))).FullName;
        _hiveFile = Path.Combine(profileFolder, "NTUSER.DAT");
        File.WriteAllBytes(_hiveFile, new byte[10240]);
        using (RegistryKey profile = Registry.LocalMachine.CreateSubKey(ProfileList + SignedOut))
            profile.SetValue("ProfileImagePath", profileFolder);
        using (RegistryKey profile = Registry.LocalMachine.CreateSubKey(ProfileList + SignedIn))
            profile.SetValue("ProfileImagePath", "/nonexistent");
        // Seeds values the signed-in user already had: incognito availability 2, another extension
        // at list name 1, and Firefox ExtensionSettings as a plain string.
        using (RegistryKey chrome = Registry.Users.CreateSubKey(SignedIn + @"\Software\Policies\Google\Chrome"))
            chrome.SetValue("IncognitoModeAvailability", 2, RegistryValueKind.DWord);
        using (RegistryKey list = Registry.Users.CreateSubKey(SignedIn + "\\" + ChromeList))
            list.SetValue("1", OtherEntry);
        using (RegistryKey firefox = Registry.Users.CreateSubKey(SignedIn + @"\Software\Policies\Mozilla\Firefox"))
            firefox.SetValue("ExtensionSettings", "{\"other@example.com\":{\"installation_mode\":\"allowed\"}}", RegistryValueKind.String);
    }

    /// <summary>
    /// The first assignment is for the signed-in SID, the second for the signed-out one; every
    /// access builds new profiles, so ProfileIds differ between calls.
    /// </summary>
    private static ChildProfile[] Assignments => [new ChildProfile { ProfileName = "Ana", UserSid = SignedIn }, new ChildProfile { ProfileName = "Ben", UserSid = SignedOut }];

    private static T Read<T>(string key, string value) where T : class
    {
        using RegistryKey? opened = Registry.Users.OpenSubKey(key);
        // as T gives null when the key or value is missing or holds another type; the ! only
        // removes the nullable warning, so callers can still receive null.
        return (opened?.GetValue(value) as T)!;
    }

    private void WithSignedOutHive(Action<string> check)
    {
        // The callback gets the key name the hive is loaded under, so it reads the signed-out
        // user's settings the way it reads a signed-in user's.
        TestEnvironment.Run("reg.exe", $"load \"HKU\\Check\" \"{_hiveFile}\"");
        try
        {
            check("check");
        }
        finally
        {
            // Unloading in finally keeps a failed assertion from leaving the hive loaded for the
            // next test.
            TestEnvironment.Run("reg.exe", "unload \"HKU\\Check\"");
        }
    }

    [Fact]
    public void SynchronizeAssignsAndRestoresBrowserPoliciesForSignedInAndSignedOutUsers()
    {
        ChromeFamilyPolicy.Synchronize(License, Assignments, [SignedIn, SignedOut]);

        // The new entry takes name 2 because the user already had one at 1, while the Edge list,
        // empty before, starts at 1.
        Assert.Equal(ChromeEntry, Read<string>(SignedIn + "\\" + ChromeList, "2"));
        Assert.Equal(OtherEntry, Read<string>(SignedIn + "\\" + ChromeList, "1"));
        Assert.Equal("cepfcbdljpjjpjbhdfapljfpddgdkcef;https://edge.microsoft.com/extensionwebstorebase/v1/crx", Read<string>(SignedIn + "\\" + EdgeList, "1"));
        // The licence server URL is stored without the trailing slash it has in License.
        Assert.Equal("http://127.0.0.1:5080", Read<string>(SignedIn + "\\" + ChromeSettings, "serverUrl"));
        Assert.Equal("token-1", Read<string>(SignedIn + "\\" + ChromeSettings, "licenseToken"));
        Assert.Equal($"Browser on {Environment.MachineName} (Ana)", Read<string>(SignedIn + @"\Software\Policies\Microsoft\Edge\3rdparty\extensions\cepfcbdljpjjpjbhdfapljfpddgdkcef\policy", "deviceName"));
        Assert.Equal(1, Registry.Users.OpenSubKey(SignedIn + @"\Software\Policies\Google\Chrome")!.GetValue("IncognitoModeAvailability"));
        Assert.Equal(1, Registry.Users.OpenSubKey(SignedIn + @"\Software\Policies\Microsoft\Edge")!.GetValue("InPrivateModeAvailability"));
        // Forcing incognito availability to 1 keeps the user's original 2 in a backup key, from
        // which it is restored later.
        Assert.Equal(2, Registry.Users.OpenSubKey(SignedIn + @"\Software\ZalneRex\BrowserPolicyBackup\Chrome")!.GetValue("OriginalValue"));
        // Reading it as string[] shows it was rewritten as a one-item multi-string whose JSON
        // keeps the user's extension and adds ZalneRex's as force-installed.
        string firefox = Read<string[]>(SignedIn + @"\Software\Policies\Mozilla\Firefox", "ExtensionSettings").Single();
        Assert.Contains("\"other@example.com\"", firefox);
        Assert.Contains("\"focus@zalnerextechnology.com\":{\"installation_mode\":\"force_installed\"", firefox);
        Assert.NotNull(Read<string>(SignedIn + @"\Software\Policies\Mozilla\Firefox\3rdparty\Extensions\focus@zalnerextechnology.com", "familyProfileId"));
        WithSignedOutHive(hive =>
        {
            // The signed-out user's list was empty, so the Chrome entry takes name 1 in that hive.
            Assert.Equal(ChromeEntry, Read<string>(hive + "\\" + ChromeList, "1"));
            Assert.Equal($"Browser on {Environment.MachineName} (Ben)", Read<string>(hive + "\\" + ChromeSettings, "deviceName"));
        });

        // Only the signed-out user stays assigned, so everything written for the signed-in user
        // must now be undone.
        ChromeFamilyPolicy.Synchronize(License, [Assignments[1]], [SignedIn, SignedOut]);

        Assert.Equal([OtherEntry], Registry.Users.OpenSubKey(SignedIn + "\\" + ChromeList)!.GetValueNames().Select(name => Read<string>(SignedIn + "\\" + ChromeList, name)));
        // The Edge list did not exist before and is deleted; InPrivateModeAvailability had no
        // earlier value and is removed rather than restored.
        Assert.Null(Registry.Users.OpenSubKey(SignedIn + "\\" + EdgeList));
        Assert.Null(Registry.Users.OpenSubKey(SignedIn + "\\" + ChromeSettings));
        Assert.Equal(2, Registry.Users.OpenSubKey(SignedIn + @"\Software\Policies\Google\Chrome")!.GetValue("IncognitoModeAvailability"));
        Assert.Null(Registry.Users.OpenSubKey(SignedIn + @"\Software\Policies\Microsoft\Edge")!.GetValue("InPrivateModeAvailability"));
        Assert.Null(Registry.Users.OpenSubKey(SignedIn + @"\Software\ZalneRex\BrowserPolicyBackup\Chrome"));
        // Read<string> succeeding shows the original string type is back as well as its text.
        Assert.Equal("{\"other@example.com\":{\"installation_mode\":\"allowed\"}}", Read<string>(SignedIn + @"\Software\Policies\Mozilla\Firefox", "ExtensionSettings"));
        WithSignedOutHive(hive => Assert.Equal(ChromeEntry, Read<string>(hive + "\\" + ChromeList, "1")));
    }

    [Fact]
    public void BrowserManagementSwitchedOffLeavesEveryoneUnassigned()
    {
        // BrowserManagementEnabled at 0 makes Synchronize treat every user as unassigned, so the
        // seeded values stay untouched and the signed-out hive never gets a list key.
        using (RegistryKey management = Registry.LocalMachine.CreateSubKey(@"Software\ZalneRex"))
            management.SetValue("BrowserManagementEnabled", 0, RegistryValueKind.DWord);

        ChromeFamilyPolicy.Synchronize(License, Assignments, [SignedIn, SignedOut]);

        Assert.Equal(["1"], Registry.Users.OpenSubKey(SignedIn + "\\" + ChromeList)!.GetValueNames());
        Assert.Equal(2, Registry.Users.OpenSubKey(SignedIn + @"\Software\Policies\Google\Chrome")!.GetValue("IncognitoModeAvailability"));
        WithSignedOutHive(hive => Assert.Null(Registry.Users.OpenSubKey(hive + "\\" + ChromeList)));
    }

    [Fact]
    public void RemoveAllPoliciesRemovesWhatZalneRexWroteAndKeepsOtherExtensions()
    {
        // Machine-wide entries, ZalneRex's at 1 and another at 2, plus a machine settings key, so
        // RemoveAllPolicies must clean HKEY_LOCAL_MACHINE as well as each user.
        using (RegistryKey machine = Registry.LocalMachine.CreateSubKey(ChromeList))
        {
            machine.SetValue("1", ChromeEntry);
            machine.SetValue("2", OtherEntry);
        }

        using (RegistryKey machine = Registry.LocalMachine.CreateSubKey(ChromeSettings))
            machine.SetValue("licenseToken", "token-1");
        ChromeFamilyPolicy.Synchronize(License, Assignments, [SignedIn, SignedOut]);

        ChromeFamilyPolicy.RemoveAllPolicies();

        // The surviving entry keeps its name 2; the remaining values are not renumbered.
        Assert.Equal(["2"], Registry.LocalMachine.OpenSubKey(ChromeList)!.GetValueNames());
        Assert.Null(Registry.LocalMachine.OpenSubKey(ChromeSettings));
        Assert.Equal(["1"], Registry.Users.OpenSubKey(SignedIn + "\\" + ChromeList)!.GetValueNames());
        Assert.Null(Registry.Users.OpenSubKey(SignedIn + "\\" + ChromeSettings));
        Assert.Equal(2, Registry.Users.OpenSubKey(SignedIn + @"\Software\Policies\Google\Chrome")!.GetValue("IncognitoModeAvailability"));
        WithSignedOutHive(hive =>
        {
            Assert.Null(Registry.Users.OpenSubKey(hive + "\\" + ChromeList));
            Assert.Null(Registry.Users.OpenSubKey(hive + "\\" + ChromeSettings));
        });
    }

    [Fact]
    public void AgentWithoutAStoredLicenceSaysSoAndExitsOne()
    {
        File.Delete(DeviceLicenseStore.FilePath);
        var error = new StringWriter();
        Console.SetError(error);
        try
        {
            // Main is non-public and static, so it is found by reflection and invoked with empty
            // arguments; its int result comes back boxed, which Assert.Equal compares with 1.
            object? exitCode = typeof(ZalneRex.Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [Array.Empty<string>()]);
            Assert.Equal(1, exitCode);
        }
        finally
        {
            // Standard error is reattached to the real stream with AutoFlush whatever happened, so
            // later error output does not sit in a buffer or go to the discarded writer.
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        }

        Assert.StartsWith("This PC is not connected to ZalneRex.", error.ToString());
    }
}

public class LocalAccountServiceTests
{
    public LocalAccountServiceTests() => TestEnvironment.ResetAccounts();

    /// <summary>
    /// Writes an account straight into the SAM\Accounts layout that NetUserEnum and
    /// NetUserGetLocalGroups read here, without a Comment; its SID ends in 2000 plus the name's
    /// length, so Parent gets 2006.
    /// </summary>
    private static void AddAccount(string name, int flags, params string[] groups)
    {
        using RegistryKey account = Registry.LocalMachine.CreateSubKey(@"SAM\Accounts\" + name);
        account.SetValue("UserName", name);
        account.SetValue("Sid", "S-1-5-21-9-9-9-" + (2000 + name.Length));
        account.SetValue("Flags", flags, RegistryValueKind.DWord);
        account.SetValue("Groups", groups, RegistryValueKind.MultiString);
    }

    [Fact]
    public void GetAccountsListsEnabledNormalAccountsSortedAndMarksAdministrators()
    {
        // 0x201 holds the normal-account bit 0x200 and 0x203 adds the disabled bit 0x2, so
        // Olddisabled is left out; the three built-in names are left out too although enabled.
        AddAccount("Parent", 0x201, "Users", "Administrators");
        AddAccount("Olddisabled", 0x203, "Users");
        AddAccount("DefaultAccount", 0x201);
        AddAccount("defaultuser0", 0x201);
        AddAccount("WDAGUtilityAccount", 0x201);
        // Created accounts take the next number after the highest one under the machine SID
        // prefix, so the first created gets 1001 and the second 1002, while the listing is sorted
        // by name.
        new LocalAccountService().CreateStandardAccount("zoe", "password1");
        new LocalAccountService().CreateStandardAccount("Adam", "password1");

        Assert.Equal(
            [new LocalAccount("Adam", "S-1-5-21-1004336348-1177238915-682003330-1002", false), new LocalAccount("Parent", "S-1-5-21-9-9-9-2006", true), new LocalAccount("zoe", "S-1-5-21-1004336348-1177238915-682003330-1001", false)],
            new LocalAccountService().GetAccounts());
    }

    [Fact]
    public void CreateStandardAccountAddsAStandardUserAndRefusesBadInput()
    {
        var service = new LocalAccountService();
        LocalAccount created = service.CreateStandardAccount("Mia", "password1");

        Assert.False(created.IsAdmin);
        Assert.Equal(["Users"], (string[])Registry.LocalMachine.OpenSubKey(@"SAM\Accounts\Mia")!.GetValue("Groups"));
        // The same name in other case is refused with 2224, the code for an existing user, so
        // names are compared without case.
        Assert.Equal(2224, Assert.Throws<Win32Exception>(() => service.CreateStandardAccount("mia", "password1")).NativeErrorCode);
        // A blank name is refused after trimming, as is one of 21 characters.
        Assert.StartsWith("The username must contain between 1 and 20 characters.", Assert.Throws<ArgumentException>(() => service.CreateStandardAccount(" ", "password1")).Message);
        Assert.StartsWith("The username must contain between 1 and 20 characters.", Assert.Throws<ArgumentException>(() => service.CreateStandardAccount(new string('a', 21), "password1")).Message);
        // The slash is refused, and the next check shows a seven-character password is one short
        // of the minimum.
        Assert.StartsWith("The username contains a character Windows does not allow.", Assert.Throws<ArgumentException>(() => service.CreateStandardAccount("mia/2", "password1")).Message);
        Assert.StartsWith("Use a password containing at least 8 characters.", Assert.Throws<ArgumentException>(() => service.CreateStandardAccount("Noah", "seven77")).Message);
    }
}
