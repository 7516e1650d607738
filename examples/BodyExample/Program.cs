using System;
using System.Threading;
using UnityEngine;
using ZalviLio;

// Does Unity's part for the suit SDK: builds a T-pose body of GameObjects, connects,
// calls UpdateModelState once a frame ("Update") for a few seconds and prints what changed.
class Program
{
    // Unity coordinates (x right, y up, z front), metres; order: Hips, RUpLeg, RLeg, RFoot, LUpLeg, LLeg, LFoot,
    // Spine, Spine1, Spine2, Spine3, Neck, Head, RShoulder, RArm, RForeArm, RHand, LShoulder, LArm, LForeArm, LHand
    static readonly float[][] Nodes =
    {
        new[] { 0f, 1.00f, 0f }, new[] { 0.10f, 0.95f, 0f }, new[] { 0.10f, 0.52f, 0f }, new[] { 0.10f, 0.08f, 0f },
        new[] { -0.10f, 0.95f, 0f }, new[] { -0.10f, 0.52f, 0f }, new[] { -0.10f, 0.08f, 0f },
        new[] { 0f, 1.10f, 0f }, new[] { 0f, 1.20f, 0f }, new[] { 0f, 1.30f, 0f }, new[] { 0f, 1.40f, 0f },
        new[] { 0f, 1.50f, 0f }, new[] { 0f, 1.60f, 0f },
        new[] { 0.05f, 1.45f, 0f }, new[] { 0.18f, 1.45f, 0f }, new[] { 0.45f, 1.45f, 0f }, new[] { 0.70f, 1.45f, 0f },
        new[] { -0.05f, 1.45f, 0f }, new[] { -0.18f, 1.45f, 0f }, new[] { -0.45f, 1.45f, 0f }, new[] { -0.70f, 1.45f, 0f },
    };

    // RToe, LToe, HeadEnd, RHandEnd, LHandEnd
    static readonly float[][] Ends =
    {
        new[] { 0.10f, 0.02f, 0.15f }, new[] { -0.10f, 0.02f, 0.15f }, new[] { 0f, 1.80f, 0f },
        new[] { 0.88f, 1.45f, 0f }, new[] { -0.88f, 1.45f, 0f },
    };

    static GameObject[] Build(float[][] positions)
    {
        GameObject[] objects = new GameObject[positions.Length];
        for (int i = 0; i < positions.Length; i++)
        {
            objects[i] = new GameObject();
            objects[i].transform.position = new Vector3(positions[i][0], positions[i][1], positions[i][2]);
        }
        return objects;
    }

    static void Main()
    {
        GameObject[] body = Build(Nodes);
        BodyMocapForUnity mocap = new BodyMocapForUnity(body, Build(Ends));
        int frames = 0;
        mocap.motionEvent.LoadEvent(e => frames++);
        Console.WriteLine("connect: " + mocap.Connect());
        if (!mocap.IsConnect)
        {
            return;
        }
        Console.WriteLine("frequency: " + mocap.Frequency + " Hz");
        for (int update = 1; update <= 600; update++)
        {
            Thread.Sleep(1000 / 60);
            mocap.UpdateModelState();
            if (update % 60 == 0)
            {
                Vector3 hips = body[0].transform.position;
                Console.WriteLine("t={0:f1}s frames={1} battery={2:f2} hips=({3:f3}, {4:f3}, {5:f3}) RForeArm={6} LLeg={7}",
                    update / 60.0, frames, mocap.BatteryPower, hips.x, hips.y, hips.z,
                    Text(body[15].transform.rotation), Text(body[5].transform.rotation));
            }
        }
        Console.WriteLine("disconnect: " + mocap.DisConnect());
    }

    static string Text(Quaternion q)
    {
        return string.Format("({0:f3}, {1:f3}, {2:f3}, {3:f3})", q.x, q.y, q.z, q.w);
    }
}
