/*
 * Round-trips calibration quaternion tables through XmlCQ files named by a prefix, and checks that
 * an edited checksum makes the read fail. It also checks that body and right-hand SDKs built over
 * unparsable files hold a fixed mounting quaternion in their non-public sensor-to-bone tables,
 * which are read by reflection.
 */
using System;
using System.IO;
using System.Reflection;
using GarreVik;
using Xunit;
using ZalviLio;

/// <summary>XmlCQ writes and reads the calibration result (CQ*.xml in the current directory).</summary>
public class XmlCQTests : InTempFolder
{
    [Fact]
    public void ValueRoundingAcrossAHundredthIsKept()
    {
        // 0.12996 is written "0.1300": both checksums must count it as 13
        double[][] cq = { new double[] { 0.12996, -0.4999, 0.5, 0.7 }, new double[] { 1, 0, 0, 0 } };
        double[][] read = null;

        Assert.True(XmlCQ.CreateXmlCQ(cq, "CQ_T"));
        // ReadXmlCQ is told to expect 2 rows and fills read by ref.
        Assert.True(XmlCQ.ReadXmlCQ(2, "CQ_T", ref read));

        // Only the first value changes, rounded to four places; the others already fit.
        Assert.Equal(new[] { 0.13, -0.4999, 0.5, 0.7 }, read[0]);
    }

    [Fact]
    public void EditedChecksumFailsTheRead()
    {
        double[][] cq = { new double[] { 0.5, 0.5, 0.5, 0.5 } };
        Assert.True(XmlCQ.CreateXmlCQ(cq, "CQ_T"));
        string path = XmlCQ.XmlFilePath("CQ_T");
        string text = File.ReadAllText(path);
        // Four values of 0.5 count 50 hundredths each, summing to 200. The trailing space keeps
        // the replacement from touching a longer number.
        Assert.Contains("<checkSum>200 ", text);
        File.WriteAllText(path, text.Replace("<checkSum>200 ", "<checkSum>201 "));
        double[][] read = null;

        Assert.False(XmlCQ.ReadXmlCQ(1, "CQ_T", ref read));
    }

    /// <summary>The sensor-to-bone table of an SDK's data processing (field: its DataProcessing field).</summary>
    private static double[][] SensorToBone(object sdk, string field)
    {
        const BindingFlags any = BindingFlags.Instance | BindingFlags.NonPublic;
        object dp = sdk.GetType().GetField(field, any).GetValue(sdk);
        return (double[][])dp.GetType().GetField("quaternion_SensorToBone", any).GetValue(dp);
    }

    [Fact]
    public void AnUnreadableFileGivesTheDefaultMounting()
    {
        // An unclosed root element cannot be parsed, so both SDK constructors must fall back to
        // the default table.
        File.WriteAllText(XmlCQ.XmlFilePath("CQ"), "<XmlRoot>");
        File.WriteAllText(XmlCQ.XmlFilePath("CQ_HR"), "<XmlRoot>");
        var body = new BodyMocapForUnity(BodyModel.Nodes(), BodyModel.Ends());
        var hand = new HandMocapForUnity(HandModel.Right);

        double[] mounting = { -0.0009, 0.0008, 0.7583, -0.6519 };
        Assert.Equal(mounting, SensorToBone(body, "dp")[0]);
        Assert.Equal(mounting, SensorToBone(hand, "dp_h")[5]);
    }
}
