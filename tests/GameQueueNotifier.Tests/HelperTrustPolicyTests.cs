// Job 22: the accounts and rights that make the helper's folder or a launch script unsafe.
using System.Security.AccessControl;
using Xunit;

public class HelperTrustPolicyTests
{
    [Fact]
    public void OnlyBuiltInAndResolvedAccountsAreTrusted()
    {
        // "S-1-5-18" (LocalSystem) and "S-1-5-32-544" (built-in Administrators) pass whatever the
        // other two arguments are, empty or null included.
        Assert.True(HelperTrustPolicy.IsTrustedSid("S-1-5-18", "", ""));
        Assert.True(HelperTrustPolicy.IsTrustedSid("S-1-5-32-544", null, null));
        // Any other SID passes only when it equals the second or the third argument.
        Assert.True(HelperTrustPolicy.IsTrustedSid("S-1-5-21-1-2-3-1001", "S-1-5-21-1-2-3-1001", ""));
        Assert.True(HelperTrustPolicy.IsTrustedSid("S-1-5-80-956", "", "S-1-5-80-956"));
        // "S-1-5-11" (Authenticated Users) fails even with both other arguments set. Matching is
        // case-sensitive, so "s-1-5-18" fails.
        Assert.False(HelperTrustPolicy.IsTrustedSid("S-1-5-11", "S-1-5-21-1-2-3-1001", "S-1-5-80-956"));
        Assert.False(HelperTrustPolicy.IsTrustedSid("", "", ""));
        Assert.False(HelperTrustPolicy.IsTrustedSid("s-1-5-18", "", ""));
    }

    [Fact]
    public void WriteCountsOnTheObjectButNotOnAnAncestor()
    {
        FileSystemRights writeAndRead = FileSystemRights.WriteData | FileSystemRights.ReadAndExecute;
        // WriteData counts when the second argument is false but not when it is true.
        // ChangePermissions and DeleteSubdirectoriesAndFiles count with true as well.
        Assert.True(HelperTrustPolicy.HasMutationRights(writeAndRead, false));
        Assert.False(HelperTrustPolicy.HasMutationRights(writeAndRead, true));
        Assert.True(HelperTrustPolicy.HasMutationRights(FileSystemRights.ChangePermissions, true));
        Assert.True(HelperTrustPolicy.HasMutationRights(FileSystemRights.DeleteSubdirectoriesAndFiles, true));
        // Read and execute rights alone never count.
        Assert.False(HelperTrustPolicy.HasMutationRights(FileSystemRights.ReadAndExecute, false));
    }

    [Fact]
    public void GenericWriteCountsOnTheObjectAndGenericAllEverywhere()
    {
        // Inherit-only entries for future children keep GENERIC_WRITE and GENERIC_ALL unmapped.
        Assert.True(HelperTrustPolicy.HasMutationRights((FileSystemRights)0x40000000, false));
        // 0x40000000 is GENERIC_WRITE, checked with false; 0x10000000 is GENERIC_ALL, which counts
        // even with true.
        Assert.True(HelperTrustPolicy.HasMutationRights((FileSystemRights)0x10000000, true));
    }
}
