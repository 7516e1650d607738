using System;

namespace GarreVik
{
    /// <summary>
    /// Sensor-to-bone calibration of a glove from the flat, still hand.
    /// </summary>
    class QuatCalibrationAlgorithm_Hand
    {
        QuaternionAlgorithm qa = new QuaternionAlgorithm();

        /// <summary>
        /// From the 6 glove sensor quaternions (w,x,y,z; palm, thumb, index, middle, ring, little) with the hand flat and
        /// still, the 6 sensor-to-bone quaternions s2b and the palm heading quat_b0n[0] (whichHand 0 right, 1 left), such that
        /// quat_b0n[0] ⊗ sensor ⊗ s2b is the model's initial hand (flat, palm down; the right hand's fingers along +x, the
        /// left hand's along -x). False for another whichHand.
        /// </summary>
        public bool ObtainQuaternionS2B(double[][] q6, byte whichHand, ref double[][] s2b, ref double[][] quat_b0n)
        {
            if (whichHand > 1)
            {
                return false;
            }
            // the palm sensor's x axis points to the fingers (its z out of the back of the hand, y across it)
            double[] euler = new double[3];
            qa.QuaternionToEuler(q6[0], ref euler, "ZYX");
            double[] heading = new double[4];
            // Only the palm's yaw is kept, with pitch and roll zeroed. The left hand adds 180
            // degrees, so a yaw of 30 gives a heading of 210.
            qa.EulerToQuaternion(new double[] { euler[0] + 180 * whichHand, 0, 0 }, ref heading, "ZYX");

            s2b = new double[par.nodes_sensor][];
            for (int i = 0; i < par.nodes_sensor; i++)
            {
                // Cloned because Normalization rescales its argument in place, and q6 must stay as
                // passed.
                double[] sensor = qa.Normalization((double[])q6[i].Clone());
                // Makes sensor ⊗ s2b equal heading in the calibration pose.
                s2b[i] = qa.Normalization(qa.QuaternionMultiply(qa.QuaternionInverse(sensor), heading));
            }
            // So quat_b0n[0] ⊗ sensor ⊗ s2b is the identity for every sensor at calibration.
            quat_b0n = new double[][] { qa.QuaternionInverse(heading) };
            return true;
        }
    }
}
