using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Licensing;
using Xunit;
using KeyProtector = Licensing.HardwareFingerprint.KeyProtector;
using LicenseMode = Enums.LicenseMode;

// Settings names are the StringTable placeholders: S14510 is the settings section.
public class SettingsTests
{
    private static ConfigContext Document(string section, params object[] values)
    {
        var stream = new MemoryStream();
        new XElement("root", new XElement(section, values)).Save(stream);
        stream.Position = 0L;
        return new ConfigContext(stream);
    }

    private static byte[] Pack(string section, params object[] values) =>
        KeyProtector.CompressDocument(Document(section, values));

    [Fact]
    public void SavedFileReadsBackThisMachinesHashedKey()
    {
        var file = Path.GetTempFileName();
        HardwareFingerprint.SaveProtectedFile(file);
        var settings = new KeyProtector().ReadDocument(file).GetRoot().GetSection("S14510");
        File.Delete(file);
        Assert.Equal(HardwareFingerprint.HashIdentifierChain(true, true, true, true), settings.GetValue("HardwareId"));
    }

    [Fact]
    public void LoadResolvesRelativePathsAgainstTheFilesFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        var values = new object[] { new XElement("BackgroundPath", "images/bg.png"), new XElement("Category", "/srv/logo.png") };
        var packed = Path.Combine(folder, "settings.lic");
        File.WriteAllBytes(packed, Pack("S14510", values));
        var plain = Path.Combine(folder, "settings.xml");
        using (var file = File.Create(plain))
        {
            Document("S14510", values).Save(file);
        }
        var fromPacked = new KeyProtector();
        fromPacked.LoadFile(packed);
        var fromPlain = new KeyProtector();
        fromPlain.LoadFromPath(plain);
        Directory.Delete(folder, true);

        foreach (var protector in new[] { fromPacked, fromPlain })
        {
            Assert.Equal(Path.Combine(folder, "images", "bg.png"), protector.BackgroundPath);
            Assert.Equal("/srv/logo.png", protector.Category);
            Assert.Equal("", protector.CustomerEmail);
        }
    }

    [Fact]
    public void ApplySettingsFallsBackAndDecodesPerSetting()
    {
        var fingerprint = new byte[] { 1, 2, 3 };
        var data = Pack("S14510",
            new XElement("S11340", new RSACryptoServiceProvider().ToXmlString(false)),
            new XElement("S12390", "maybe"),
            new XElement("S12352", "maybe"),
            new XElement("S12550", "20240315"),
            new XElement("S13666", "Unknown"),
            new XElement("S13716", "many"),
            new XElement("S11548", "aS11510|b|c"),
            new XElement("S14594", string.Concat(Encoding.UTF8.GetBytes("<d><e>x</e></d>").Select(b => b.ToString("000")))),
            new XElement("S13410", "false"),
            new XElement("S14546", Convert.ToBase64String(fingerprint)));
        var protector = new KeyProtector { AllowTrial = false, IsOffline = true, Badge = (LicenseMode)7 };

        protector.LoadBytesVerified(data, false, new KeyProtector());

        Assert.NotNull(protector.Key.GetKey());
        Assert.True(protector.AllowTrial);
        Assert.False(protector.IsOffline);
        Assert.Equal(new DateTime(2024, 3, 15), protector.Created);
        Assert.Equal(LicenseMode.Trial_Days, protector.Badge);
        Assert.Equal(1, protector.LicenseCount);
        Assert.Equal("b", Assert.Single(protector.Attributes, pair => pair.Key == "aS11504").Value);
        Assert.Single(protector.Attributes);
        Assert.Equal("x", protector.Document.GetRoot().GetValue("e"));
        Assert.Equal(fingerprint, protector.Fingerprint);
        Assert.False(protector.IsLocked);
    }

    [Fact]
    public void SignedDataWithAForeignSignatureIsRefused()
    {
        var keySource = new KeyProtector();
        keySource.Key.FromXmlString(new RSACryptoServiceProvider().ToXmlString(false));
        var foreign = new RSACryptoServiceProvider();
        var protector = new KeyProtector();
        protector.Key.FromXmlString(foreign.ToXmlString(false));
        var payload = Pack("S14510", new XElement("S12352", "true"));
        var data = Pack("S14634",
            new XElement("S14682", Convert.ToBase64String(payload)),
            new XElement("S14712", Convert.ToBase64String(foreign.SignData(payload, "SHA1"))));

        protector.LoadBytesVerified(data, true, keySource);

        Assert.False(protector.IsOffline);
        Assert.Null(protector.Key.GetKey());
        Assert.True(protector.IsLocked);
    }
}
