using Signage.Core.Identity;
using Signage.Player.DeviceSetup;
using Xunit;

namespace Signage.Tests;

/// <summary>The portable parts of the Windows program: account passwords, the SMBIOS UUID and the adapter rules.</summary>
public sealed class WindowsPortableTests
{
    [Fact]
    public void GeneratedPasswordPassesTheNewAccountRules()
    {
        var password = AccountPassword.Generate(20);

        Assert.Equal(20, password.Length);
        Assert.Empty(AccountPassword.ValidateForNewAccount(password.ToCharArray()));
    }

    [Theory]
    [InlineData("Ab1!")]
    [InlineData("onlylowercase")]
    [InlineData("")]
    public void WeakOrEmptyNewPasswordIsRefused(string password) =>
        Assert.NotEmpty(AccountPassword.ValidateForNewAccount(password.ToCharArray()));

    [Fact]
    public void ExistingAccountNeedsAPasswordButNotComplexity()
    {
        Assert.NotEmpty(AccountPassword.ValidateForExistingAccount([]));
        Assert.Empty(AccountPassword.ValidateForExistingAccount("simple".ToCharArray()));
    }

    [Fact]
    public void SmbiosUuidIsReadFromTheTypeOneStructureAfterOthers()
    {
        byte[] uuid = [0x33, 0x22, 0x11, 0x00, 0x55, 0x44, 0x77, 0x66, 0x88, 0x99, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF];

        Assert.Equal("00112233-4455-6677-8899-AABBCCDDEEFF", SmbiosSystemUuid.TryParse(Table(uuid)));
    }

    [Fact]
    public void UnsetSmbiosUuidGivesNull()
    {
        Assert.Null(SmbiosSystemUuid.TryParse(Table(Enumerable.Repeat((byte)0xFF, 16).ToArray())));
        Assert.Null(SmbiosSystemUuid.TryParse(Table(new byte[16])));
    }

    /// <summary>
    /// A raw 'RSMB' table: the 8-byte header, a BIOS (type 0) structure with two strings, a
    /// System Information (type 1) structure carrying <paramref name="uuid"/>, and the end marker.
    /// </summary>
    private static byte[] Table(byte[] uuid)
    {
        var body = new List<byte> { 0, 6, 0, 0, 1, 2 };
        body.AddRange("Vendor\0v1.0\0\0"u8.ToArray());
        body.AddRange(new byte[] { 1, 0x1B, 1, 0, 1, 2, 3, 4 });
        body.AddRange(uuid);
        body.AddRange(new byte[] { 6, 0, 0 });
        body.AddRange("Maker\0\0"u8.ToArray());
        body.AddRange(new byte[] { 127, 4, 2, 0, 0, 0 });
        var table = new List<byte> { 0, 3, 4, 0 };
        table.AddRange(BitConverter.GetBytes(body.Count));
        table.AddRange(body);
        return [.. table];
    }
}
