/// <summary>
/// Plain T-pose hand models for HandsMocapForUnity: 16 nodes (root, then thumb, index, middle, ring, little, three
/// joints each) in Unity coordinates; fingers along +x (right hand) or -x (left), palm down, thumb forward.
/// </summary>
static class HandModel
{
    // geography x along the fingers (from the wrist), y forward; the hands sit at the height of a T-pose
    private static readonly float[,] joints =
    {
        { 0, 0 },
        { 0.02f, 0.03f }, { 0.04f, 0.045f }, { 0.06f, 0.055f },
        { 0.09f, 0.025f }, { 0.13f, 0.025f }, { 0.155f, 0.025f },
        { 0.095f, 0.005f }, { 0.14f, 0.005f }, { 0.17f, 0.005f },
        { 0.09f, -0.015f }, { 0.13f, -0.015f }, { 0.155f, -0.015f },
        { 0.08f, -0.035f }, { 0.11f, -0.035f }, { 0.13f, -0.035f },
    };

    /// <summary>The right hand's 16 node positions (Unity x right, y up, z forward).</summary>
    public static float[][] Right
    {
        get { return Build(1); }
    }

    /// <summary>The left hand's 16 node positions, the mirror image of the right.</summary>
    public static float[][] Left
    {
        get { return Build(-1); }
    }

    private static float[][] Build(int side)
    {
        var nodes = new float[16][];
        for (int i = 0; i < 16; i++)
        {
            // x = side·(0.7 + along), so the hand starts 0.7 from the centre and the left mirrors
            // only x. The middle fingertip (row 9) sits at (±0.87, 1.4, 0.005).
            nodes[i] = new[] { side * (0.7f + joints[i, 0]), 1.4f, joints[i, 1] };
        }
        return nodes;
    }
}
