/*
 * Writes a body-size profile, reads it back and deletes it through XmlBodySize.
 */
using System;
using Xunit;
using ZalviLio;

public class BodySizeTests
{
    [Fact]
    public void ProfileIsWrittenReadBackAndDeleted()
    {
        var sizes = new XmlBodySize();
        // The unique name keeps this profile apart from any profiles already stored.
        string human = "test_" + Guid.NewGuid().ToString("N");
        string[] nodes = { "Hips", "Spine", "RArm", "LArm" };
        float[] size = { 0.95f, 0.1f, 0.28f, 0.27f };
        Assert.True(sizes.BodySizeWrite(human, nodes, size));

        string[] names = null;
        float[][] read = null;
        Assert.True(sizes.BodySizeRead(new[] { "LArm", "Hips", "RArm", "Spine" }, ref names, ref read));
        int i = Array.IndexOf(names, human);
        Assert.True(i >= 0);
        // Sizes come back in the order the nodes were asked for, not the order they were written.
        Assert.Equal(new[] { 0.27f, 0.95f, 0.28f, 0.1f }, read[i]);

        Assert.True(sizes.BodySizeDelete(human));
        // A second delete finds nothing and returns false.
        Assert.False(sizes.BodySizeDelete(human));
        sizes.BodySizeRead(nodes, ref names, ref read);
        Assert.DoesNotContain(human, names);
    }
}
