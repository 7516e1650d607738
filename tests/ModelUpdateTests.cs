/*
 * Builds GameObjects at the hand and body model positions, each with a known starting turn about
 * y, and hands them to HandsMocapForUnity or BodyMocapForUnity. The tests then call
 * UpdateModelState and check that each node's rotation becomes the frame quaternion multiplied by
 * its starting rotation. The hand test updates inside the motionEvent handler and matches against
 * the last three delivered frames. The body test passes its own rotations and root, and checks
 * which hand nodes each useMode leaves alone. A last test calls PositionCalculation_Hand directly.
 */
using System;
using System.Linq;
using System.Threading;
using GarreVik;
using UnityEngine;
using Xunit;
using ZalviLio;

/// <summary>UpdateModelState, called as Unity's Update calls it, drives the model's GameObjects.</summary>
public class ModelUpdateTests
{
    // GameObjects at the given positions, node i turned initially by 5·i degrees about y
    private static GameObject[] Build(float[][] positions)
    {
        var nodes = new GameObject[positions.Length];
        for (int i = 0; i < positions.Length; i++)
        {
            nodes[i] = new GameObject();
            nodes[i].transform.position = new Vector3(positions[i][0], positions[i][1], positions[i][2]);
            // Half of i·5 degrees in radians, because a unit quaternion about y holds the sine and
            // cosine of half its angle. For example, node 2 is turned 10 degrees, so h is 5
            // degrees, y ≈ 0.0872 and w ≈ 0.9962.
            double h = i * 5 * Math.PI / 360;
            nodes[i].transform.rotation = new UnityEngine.Quaternion(0, (float)Math.Sin(h), 0, (float)Math.Cos(h));
        }
        return nodes;
    }

    private static UnityEngine.Quaternion Expected(float[] wxyz, UnityEngine.Quaternion initial)
    {
        // The SDK arrays are ordered w, x, y, z while Unity's constructor takes x, y, z, w, so
        // element 0 goes last. The frame rotation stands on the left of the initial one.
        return new UnityEngine.Quaternion(wxyz[1], wxyz[2], wxyz[3], wxyz[0]) * initial;
    }

    private static void Same(UnityEngine.Quaternion expected, UnityEngine.Quaternion actual)
    {
        // Four decimal places per component, with signs compared as they are, so q and -q count as
        // different here.
        Assert.Equal(expected.x, actual.x, 4);
        Assert.Equal(expected.y, actual.y, 4);
        Assert.Equal(expected.z, actual.z, 4);
        Assert.Equal(expected.w, actual.w, 4);
    }

    [Fact]
    public void HandNodesTakeTheFrameTimesTheirInitialRotation()
    {
        GameObject[] right = Build(HandModel.Right), left = Build(HandModel.Left);
        // Unity's Quaternion is a struct, so these are copies that later updates to the transforms
        // leave unchanged.
        UnityEngine.Quaternion[] initial = Array.ConvertAll(right, n => n.transform.rotation);
        var hands = new HandsMocapForUnity(right, left);
        int frames = 0, matched = 0;
        var recent = new System.Collections.Generic.List<GarreVik.mocapData>();
        hands.motionEvent.LoadEvent(e =>
        {
            // Update on the frame just delivered: the right hand shows it, or one of the two before it
            // when the port delivered a few at once
            var md = (GarreVik.mocapData)e;
            // Only the right hand's 16 rotations and its root position are kept, cloned so later
            // writes to the delivered arrays can't change them. Index 0 is always the newest
            // frame.
            recent.Insert(0, new GarreVik.mocapData
            {
                NodesQuaternion_R_Unity = Array.ConvertAll(md.NodesQuaternion_R_Unity, q => (float[])q.Clone()),
                NodesPosition_R_Unity = new[] { (float[])md.NodesPosition_R_Unity[0].Clone() },
            });
            // Keeps the three newest frames: the one just delivered and the two before it.
            if (recent.Count > 3)
            {
                recent.RemoveAt(3);
            }
            hands.UpdateModelState();
            frames++;
            foreach (GarreVik.mocapData shown in recent)
            {
                bool same = true;
                // A frame matches when, for all 16 nodes, the summed absolute component difference
                // is below 1e-4, and the root position is equal exactly.
                for (int i = 0; i < 16; i++)
                {
                    UnityEngine.Quaternion want = Expected(shown.NodesQuaternion_R_Unity[i], initial[i]), got = right[i].transform.rotation;
                    same &= Math.Abs(want.x - got.x) + Math.Abs(want.y - got.y) + Math.Abs(want.z - got.z) + Math.Abs(want.w - got.w) < 1e-4;
                }
                float[] root = shown.NodesPosition_R_Unity[0];
                Vector3 position = right[0].transform.position;
                if (same && position.x == root[0] && position.y == root[1] && position.z == root[2])
                {
                    matched++;
                    // Stops at the first match, so each callback adds at most one to matched.
                    break;
                }
            }
        });
        using (new Devices("R L"))
        {
            Assert.Equal(2, hands.Connect());
            Thread.Sleep(1000);
            hands.DisConnect();
        }
        Assert.True(frames > 30);
        // Uses integer arithmetic: with 60 frames, 60 * 8 / 10 = 48, so at least 49 must match.
        Assert.True(matched > frames * 8 / 10, matched + " of " + frames + " frames shown as delivered");
    }

    [Fact]
    public void BodyNodesTakeTheGivenRotationsAndUseModeSparesTheHands()
    {
        GameObject[] body = Build(BodyModel.Nodes());
        UnityEngine.Quaternion[] initial = Array.ConvertAll(body, n => n.transform.rotation);
        var mocap = new BodyMocapForUnity(body, Build(BodyModel.Ends()));
        var frame = new AutoResetEvent(false);
        mocap.motionEvent.LoadEvent(e => frame.Set());
        // Each node gets its own angle, q1 about x and q2 about z, so a rotation applied to the
        // wrong node shows up as a mismatch.
        float[][] q1 = new float[21][], q2 = new float[21][];
        for (int i = 0; i < 21; i++)
        {
            double a = (i + 1) * 0.1, b = (i + 1) * 0.07;
            q1[i] = new[] { (float)Math.Cos(a), (float)Math.Sin(a), 0f, 0f };
            q2[i] = new[] { (float)Math.Cos(b), 0f, 0f, (float)Math.Sin(b) };
        }
        float[] root = { 0.2f, 0.9f, -0.3f };
        using (new Devices("S"))
        {
            Assert.True(mocap.Connect());
            // useMode: which of the right (16) and left (20) hand nodes keep their rotation
            foreach (var mode in new[] { new { useMode = (byte)1, right = true, left = false }, new { useMode = (byte)2, right = false, left = true }, new { useMode = (byte)3, right = true, left = true } })
            {
                // Between updates the test lets up to two motion events pass, with at most one
                // second for each wait.
                frame.WaitOne(1000);
                frame.WaitOne(1000);
                // With useMode 0 every one of the 21 nodes takes q1. Of the root position, only x
                // and z are checked.
                mocap.UpdateModelState(root, q1, 0);
                for (int i = 0; i < 21; i++)
                {
                    Same(Expected(q1[i], initial[i]), body[i].transform.rotation);
                }
                Assert.Equal(root[0], body[0].transform.position.x);
                Assert.Equal(root[2], body[0].transform.position.z);

                frame.WaitOne(1000);
                frame.WaitOne(1000);
                // Node 16 (right hand) and node 20 (left hand) keep q1 when the mode's flag is
                // set, and take q2 otherwise. Node 15 always takes q2, as a node outside both
                // hands.
                mocap.UpdateModelState(root, q2, mode.useMode);
                Same(Expected(mode.right ? q1[16] : q2[16], initial[16]), body[16].transform.rotation);
                Same(Expected(mode.left ? q1[20] : q2[20], initial[20]), body[20].transform.rotation);
                Same(Expected(q2[15], initial[15]), body[15].transform.rotation);
            }
            mocap.DisConnect();
        }
    }

    [Fact]
    public void HandPositionsNeedThePalmsNineRawValues()
    {
        // Reorders each model position from x, y, z to x, z, y.
        double[][] nodes = HandModel.Right.Select(p => new double[] { p[0], p[2], p[1] }).ToArray();
        var pc = new PositionCalculation_Hand(60, nodes, new[] { 0.858, 0.882, 0.882, 0.882, 0.882 });
        double[][] q = Enumerable.Repeat(new double[] { 1, 0, 0, 0 }, 16).ToArray();
        double[][] positions = null, ends = null;
        // Sixteen identity rotations with three raw values are refused; the same rotations with
        // nine raw values are accepted.
        Assert.False(pc.ObtainNodesPosition(q, new double[3], ref positions, ref ends));
        Assert.True(pc.ObtainNodesPosition(q, new double[9], ref positions, ref ends));
    }
}
