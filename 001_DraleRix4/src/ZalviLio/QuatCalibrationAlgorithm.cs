using System;
using GarreVik;

namespace ZalviLio
{
    /// <summary>
    /// Sensor-to-bone calibration from the A-pose (calibration mode 0): the heading is taken from the hips sensor.
    /// </summary>
    class QuatCalibrationAlgorithm1
    {
        QuaternionAlgorithm qa = new QuaternionAlgorithm();

        /// <summary>
        /// From the 18 sensor quaternions (w,x,y,z; sensor order of DataProcessing) taken while the wearer holds the A-pose,
        /// the 18 sensor-to-bone quaternions S2B: sensor ⊗ S2B = the bone's orientation relative to the model's initial
        /// T-pose, turned by the heading of the hips.
        /// </summary>
        public double[][] ObtainQuaternionS2B(double[][] q18)
        {
            // the hips sensor sits on the back of the pelvis with its z axis out of the back (factory mounting):
            // its -z axis, levelled, is where the wearer faces; the model faces +y
            double[] cnb = qa.quaternion2rotationMatrix(qa.Normalization((double[])q18[0].Clone()));
            // Atan2 takes the levelled -z direction as (-cnb[6], -cnb[7]) and measures it from +x.
            // Subtracting 90 measures it from the model's +y instead: facing +y gives atan2 = 90
            // and yaw 0. If the sensor's z axis is vertical, both arguments are 0, Math.Atan2
            // returns 0, and yaw comes out as -90.
            double yaw = Math.Atan2(-cnb[7], -cnb[6]) * 180 / Math.PI - 90;
            return APose.SensorToBone(q18, yaw);
        }
    }

    /// <summary>
    /// Sensor-to-bone calibration from the A-pose and a second pose (calibration modes 1 and 2): the heading is taken from
    /// the axis about which the reference segment turned between the two poses, not from the magnetometer.
    /// </summary>
    class QuatCalibrationAlgorithm2
    {
        QuaternionAlgorithm qa = new QuaternionAlgorithm();

        /// <summary>
        /// From the 18 sensor quaternions of the A-pose (pose1) and of the second pose (pose2), in which the reference
        /// segment refNode (a forearm or a thigh) is raised forward to the horizontal, the 18 sensor-to-bone quaternions
        /// S2B as in QuatCalibrationAlgorithm1.
        /// </summary>
        public double[][] ObtainQuaternionS2B(double[][] pose1, double[][] pose2, byte refNode)
        {
            // the turn of the reference segment in geography; raising it forward turns it about the wearer's right (+x)
            double[] turn = qa.QuaternionMultiply(pose2[refNode], qa.QuaternionInverse(pose1[refNode]));
            // q and -q are the same turn. Taking the sign of w makes the axis point the way of the
            // turn under 180°, so a forward raise yields the wearer's right and not the left.
            double sign = turn[0] < 0 ? -1 : 1;
            // This is the heading of that axis in the horizontal plane, measured from geography
            // +x: right along +x gives 0, right along +y gives 90. If the segment barely moved,
            // both components are near 0 and the heading is noise.
            double yaw = Math.Atan2(sign * turn[2], sign * turn[1]) * 180 / Math.PI;
            // The A-pose readings are calibrated; pose2 only supplies the heading.
            return APose.SensorToBone(pose1, yaw);
        }
    }

    /// <summary>
    /// The A-pose that DataProcessing checks, relative to the model's initial T-pose (geography: x right, y forward, z up).
    /// </summary>
    static class APose
    {
        /// <summary>
        /// S2B[i] = sensor[i]⁻¹ ⊗ heading ⊗ bone[i], bone[i] the A-pose orientation of the bone that sensor i drives:
        /// all as in the T-pose but the arms (upper arms, forearms, hands), which hang down with the palms inwards.
        /// </summary>
        public static double[][] SensorToBone(double[][] q18, double yaw)
        {
            QuaternionAlgorithm qa = new QuaternionAlgorithm();
            double[] heading = new double[4];
            // Only the first (Z) angle is set, so heading is a pure turn about the vertical.
            qa.EulerToQuaternion(new double[] { yaw, 0, 0 }, ref heading, "ZYX");
            double[] rightArm = new double[4];
            double[] leftArm = new double[4];
            // The second ZYX angle turns about y, the forward axis; +90 and -90 mirror the two
            // arms down from the horizontal.
            qa.EulerToQuaternion(new double[] { 0, 90, 0 }, ref rightArm, "ZYX");
            qa.EulerToQuaternion(new double[] { 0, -90, 0 }, ref leftArm, "ZYX");

            double[][] s2b = new double[par.nodes_sensor][];
            for (int i = 0; i < par.nodes_sensor; i++)
            {
                double[] bone = heading;
                // Sensors 11–13 get the right-arm pose and every index from 15 up gets the
                // left-arm pose; 14 and the rest keep the plain heading. q18 needs at least
                // par.nodes_sensor entries.
                if (i >= 11 && i <= 13)
                {
                    bone = qa.QuaternionMultiply(heading, rightArm);
                }
                else if (i >= 15)
                {
                    bone = qa.QuaternionMultiply(heading, leftArm);
                }
                double[] sensor = qa.Normalization((double[])q18[i].Clone());
                // This solves sensor ⊗ s2b = bone for s2b. The copy keeps q18 unchanged, and
                // normalizing the sensor first keeps the product a unit quaternion up to rounding.
                s2b[i] = qa.Normalization(qa.QuaternionMultiply(qa.QuaternionInverse(sensor), bone));
            }
            return s2b;
        }
    }
}
