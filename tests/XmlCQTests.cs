using System;
using System.IO;
using GarreVik;
using Xunit;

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
        Assert.True(XmlCQ.ReadXmlCQ(2, "CQ_T", ref read));

        Assert.Equal(new[] { 0.13, -0.4999, 0.5, 0.7 }, read[0]);
    }

    [Fact]
    public void EditedChecksumFailsTheRead()
    {
        double[][] cq = { new double[] { 0.5, 0.5, 0.5, 0.5 } };
        Assert.True(XmlCQ.CreateXmlCQ(cq, "CQ_T"));
        string path = XmlCQ.XmlFilePath("CQ_T");
        string text = File.ReadAllText(path);
        Assert.Contains("<checkSum>200 ", text);
        File.WriteAllText(path, text.Replace("<checkSum>200 ", "<checkSum>201 "));
        double[][] read = null;

        Assert.False(XmlCQ.ReadXmlCQ(1, "CQ_T", ref read));
    }
}
