/// <summary>
/// A plain body model in the T-pose as a Unity user builds it (Unity coordinates, metres, facing +z, right side +x):
/// the 21 node positions and the 5 end positions that BodyMocapForUnity(float[][], float[][]) takes.
/// </summary>
static class BodyModel
{
    /// <summary>Hips, RUpLeg, RLeg, RFoot, LUpLeg, LLeg, LFoot, Spine, Spine1, Spine2, Spine3, Neck, Head,
    /// RShoulder, RArm, RForeArm, RHand, LShoulder, LArm, LForeArm, LHand.</summary>
    public static float[][] Nodes()
    {
        // Unity coordinates in metres. The arms lie along ±x at height 1.45 and the legs at x =
        // ±0.10. The order must match the list above.
        return new[]
        {
            new[] { 0f, 1.00f, 0f },
            new[] { 0.10f, 0.95f, 0f }, new[] { 0.10f, 0.52f, 0f }, new[] { 0.10f, 0.08f, 0f },
            new[] { -0.10f, 0.95f, 0f }, new[] { -0.10f, 0.52f, 0f }, new[] { -0.10f, 0.08f, 0f },
            new[] { 0f, 1.10f, 0f }, new[] { 0f, 1.20f, 0f }, new[] { 0f, 1.30f, 0f }, new[] { 0f, 1.40f, 0f },
            new[] { 0f, 1.50f, 0f }, new[] { 0f, 1.60f, 0f },
            new[] { 0.05f, 1.45f, 0f }, new[] { 0.18f, 1.45f, 0f }, new[] { 0.46f, 1.45f, 0f }, new[] { 0.72f, 1.45f, 0f },
            new[] { -0.05f, 1.45f, 0f }, new[] { -0.18f, 1.45f, 0f }, new[] { -0.46f, 1.45f, 0f }, new[] { -0.72f, 1.45f, 0f },
        };
    }

    /// <summary>RToe, LToe, HeadEnd, RHandEnd, LHandEnd.</summary>
    public static float[][] Ends()
    {
        // Toes sit at z 0.15 because the model faces +z. Hand ends lie 0.18 beyond the hands.
        return new[]
        {
            new[] { 0.10f, 0.02f, 0.15f }, new[] { -0.10f, 0.02f, 0.15f }, new[] { 0f, 1.80f, 0f },
            new[] { 0.90f, 1.45f, 0f }, new[] { -0.90f, 1.45f, 0f },
        };
    }
}
