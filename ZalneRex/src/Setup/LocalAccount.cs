/*
 * A local account's user name, SID and administrator flag.
 */
namespace ZalneRex.Setup;

internal sealed record LocalAccount(string UserName, string Sid, bool IsAdmin);
