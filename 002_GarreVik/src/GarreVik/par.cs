/*
 * Shared constants: node counts, the serial baud rate, and scale factors for sensor and
 * calibration values.
 */
namespace GarreVik
{
    internal struct par
    {
        public const byte nodes_model = 16;
        public const byte nodes_sensor = 6;
        /// <summary>
        /// Default rate for both the dongle scanner and the hand port.
        /// </summary>
        public const int BaudRate = 921600;
        public const double G = 9.8;//m/s^2
        public const double aConvert = 0.002392578125;
        public const double wConvert = 0.0010652644360316951;//1/938.7776698059194 
        public const double mConvert = 0.0014990234375;
        public const double qConvert = 0.0001;
        public const double temperatureConvert = 0.001;
        public const double voltageConvert = 0.001;


        public const double cpConvert = 10000;

    }
}
