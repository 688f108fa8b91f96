/*
 * Immutable record pairing an authoritative flag with a read-only child-profile list.
 */
using System.Collections.Generic;
using ZalneRex.Core.Models;
namespace ZalneRex.Core.Licensing {
    public sealed record WindowsPolicySnapshot(bool Authoritative, IReadOnlyList<ChildProfile> Profiles);
}
