using System;
using System.IO;
using Xunit;

public class LicenseManagerTests
{
    private static string TempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void MalformedCodesAreRejectedBeforeTheDeviceKey()
    {
        LicenseManager license = new LicenseManager(TempFolder(), "keziszerszam");
        ArgumentException rejected = Assert.Throws<ArgumentException>(() => license.RequestBody(""));
        Assert.Equal("Ellenőrizd az e-mailben kapott aktiválókódot.", rejected.Message);
        Assert.Throws<ArgumentException>(() => license.RequestBody(null));
        Assert.Throws<ArgumentException>(() => license.RequestBody("0123-4567-89ab-cdef-0123-4567-89ab-cde"));
        Assert.Throws<ArgumentException>(() => license.RequestBody("0123456789abcdef0123456789abcdef0"));
        Assert.Throws<ArgumentException>(() => license.RequestBody("0123456789abcdef0123456789abcdeg"));
    }

    [Fact]
    public void Base64UrlDropsAndRestoresPadding()
    {
        byte[] bytes = { 0xfb, 0xff, 1, 2, 3, 4, 5, 6, 7, 8 };
        Assert.Equal("-_8BAgMEBQYHCA", LicenseManager.Encode(bytes));
        Assert.Equal(bytes, LicenseManager.Decode("-_8BAgMEBQYHCA"));
        Assert.Equal(new byte[] { 0xfb, 0xff, 1 }, LicenseManager.Decode("-_8B"));
        Assert.Throws<FormatException>(() => LicenseManager.Decode(new string('A', 4100)));
    }

    [Fact]
    public void SignatureRawRightAlignsHalvesAndRejectsMalformedDer()
    {
        byte[] s = new byte[33];
        s[1] = 0x80; s[32] = 9;
        byte[] der = new byte[41];
        der[0] = 0x30; der[1] = 39; der[2] = 2; der[3] = 2; der[4] = 1; der[5] = 2; der[6] = 2; der[7] = 33;
        Buffer.BlockCopy(s, 0, der, 8, 33);
        byte[] raw = LicenseManager.SignatureRaw(der);
        byte[] expected = new byte[64];
        expected[30] = 1; expected[31] = 2; expected[32] = 0x80; expected[63] = 9;
        Assert.Equal(expected, raw);

        byte[] trailing = new byte[42];
        Buffer.BlockCopy(der, 0, trailing, 0, 41);
        trailing[1] = 40;
        Assert.Throws<FormatException>(() => LicenseManager.SignatureRaw(trailing));
        byte[] wrongSequence = (byte[])der.Clone(); wrongSequence[0] = 0x31;
        Assert.Throws<FormatException>(() => LicenseManager.SignatureRaw(wrongSequence));
        byte[] wrongInteger = (byte[])der.Clone(); wrongInteger[6] = 3;
        Assert.Throws<FormatException>(() => LicenseManager.SignatureRaw(wrongInteger));
        byte[] negative = (byte[])der.Clone(); negative[4] = 0x81;
        Assert.Throws<FormatException>(() => LicenseManager.SignatureRaw(negative));
        byte[] unpadded = (byte[])der.Clone(); unpadded[8] = 1;
        Assert.Throws<FormatException>(() => LicenseManager.SignatureRaw(unpadded));
    }

    [Fact]
    public void MissingOrUnreadableLicenceIsInactive()
    {
        string folder = TempFolder();
        LicenseManager license = new LicenseManager(folder, "keziszerszam");
        Assert.False(license.IsActive());
        File.WriteAllBytes(Path.Combine(folder, "license.dat"), new byte[] { 1, 2, 3 });
        Assert.False(license.IsActive());
    }
}
