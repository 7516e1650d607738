using System;
using System.Threading;
using GarreVik;
using UnityEngine;

// Does Unity's part for the glove SDK: builds two T-pose hands of GameObjects, connects,
// calls UpdateModelState once a frame ("Update") for a few seconds and prints what changed.
class Program
{
    // A hand of 16 nodes (root, then thumb, index, middle, ring, little, three joints each), arm stretched
    // sideways, palm down: side = +1 for the right hand (fingers towards +x), -1 for the left.
    static GameObject[] Build(float side)
    {
        float[] spread = { 0.035f, 0.02f, 0f, -0.02f, -0.04f };
        float[] start = { 0.02f, 0.09f, 0.095f, 0.09f, 0.08f };
        GameObject[] hand = new GameObject[16];
        hand[0] = Node(side * 0.70f, 0f);
        for (int finger = 0; finger < 5; finger++)
        {
            for (int joint = 0; joint < 3; joint++)
            {
                hand[1 + finger * 3 + joint] = Node(side * (0.70f + start[finger] + joint * 0.03f), spread[finger]);
            }
        }
        return hand;
    }

    static GameObject Node(float x, float z)
    {
        GameObject node = new GameObject();
        node.transform.position = new Vector3(x, 1.45f, z);
        return node;
    }

    static void Main()
    {
        GameObject[] right = Build(1f);
        GameObject[] left = Build(-1f);
        HandsMocapForUnity mocap = new HandsMocapForUnity(right, left);
        int frames = 0;
        mocap.motionEvent.LoadEvent(e => frames++);
        byte state = mocap.Connect();
        Console.WriteLine("connect: " + state + " (0 right, 1 left, 2 both, 255 none)");
        if (state == 255)
        {
            return;
        }
        Console.WriteLine("frequency: " + mocap.Frequency + " Hz");
        for (int update = 1; update <= 180; update++)
        {
            Thread.Sleep(1000 / 60);
            mocap.UpdateModelState();
            if (update % 30 == 0)
            {
                Vector3 root = right[0].transform.position;
                Console.WriteLine("t={0:f1}s frames={1} battery R={2:f2} L={3:f2} root R=({4:f3}, {5:f3}, {6:f3}) R index={7} L middle={8}",
                    update / 60.0, frames, mocap.BatteryPower_R, mocap.BatteryPower_L, root.x, root.y, root.z,
                    Text(right[5].transform.rotation), Text(left[8].transform.rotation));
            }
        }
        Console.WriteLine("disconnect: " + mocap.DisConnect());
    }

    static string Text(Quaternion q)
    {
        return string.Format("({0:f3}, {1:f3}, {2:f3}, {3:f3})", q.x, q.y, q.z, q.w);
    }
}
