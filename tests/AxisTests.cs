using System;
using GarreVik;
using Xunit;
using ZalviLio;

public class AxisTests
{
    [Fact]
    public void UnityGeographyRoundTrip()
    {
        float[] u = { 1f, 2f, 3f };
        double[] g = BodyMocapForUnity.CoordinateUnity2Geography(u);
        Assert.Equal(new double[] { 1, 3, 2 }, g);
        Assert.Equal(u, HandsMocapForUnity.CoordinateGeography2Unity(g));
    }
}
