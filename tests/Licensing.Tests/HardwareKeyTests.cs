using System;
using System.Text;
using Licensing;
using Resources2;
using Xunit;

// The values come from stubs/System.Management/management.xml.
public class HardwareKeyTests
{
    private const string Separator = "S3494";

    private static string[] Segments(string key) => key.Split(new[] { Separator }, StringSplitOptions.None);

    private static string Pair(byte[] hash, int first, int second) =>
        hash[first].ToString(StringTable.KX0HrYNeb(3500)) + hash[second].ToString(StringTable.KX0HrYNeb(3500));

    [Fact]
    public void PlainKeysJoinTheSourcesWithSeparatorsBetweenParts()
    {
        Assert.Equal("BFEBFBFF000906EA" + Separator + "PM1D3742A" + Separator + "5CG8123XYZ" + Separator + "00:1A:2B:3C:4D:5E",
            HardwareFingerprint.ComposeHardwareKey(true, true, true, true));
        Assert.Equal("PM1D3742A" + Separator + "5CG8123XYZ" + Separator + "00:1A:2B:3C:4D:5E",
            HardwareFingerprint.ComposeHardwareKey(false, true, true, true));
        Assert.Equal("", HardwareFingerprint.ComposeHardwareKey(false, false, false, false));
        // The first drive that passes every rejection rule, after its last backslash.
        Assert.Equal("5&2B3C4D&0&000200", Segments(HardwareFingerprint.ComposeSystemKeyAlt(true, true, true, true))[3]);
    }

    [Fact]
    public void HashedKeysHaveFourSegmentsAndACheckValue()
    {
        var key = HardwareFingerprint.HashIdentifierChain(true, true, true, true);
        var segments = Segments(key);
        Assert.Equal(5, segments.Length);
        // The drive that only the upper-casing rule rejects: the filtered lookup does not apply it.
        Assert.Equal(Pair(StringTable.ComputeHash(Encoding.Unicode.GetBytes("4&1A2B3C&0&000100")), 3, 11), segments[3]);
        var body = key.Substring(0, key.Length - segments[4].Length);
        Assert.Equal(Pair(StringTable.ComputeHash(Encoding.Unicode.GetBytes(body)), 1, 9), segments[4]);

        Assert.Equal(HardwareFingerprint.HashIdentifierChain(true, true, true, false), HardwareFingerprint.HashIdentifierChainAlt(true, true, true, false));
        Assert.NotEqual(key, HardwareFingerprint.HashIdentifierChainAlt(true, true, true, true));
        Assert.StartsWith("S3508", HardwareFingerprint.HashIdentifierChain(false, true, true, true));
    }
}
