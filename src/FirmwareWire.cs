/*
 * Packs and unpacks the datagrams of the two software-in-the-loop links that FirmwareSession
 * speaks over loopback UDP. ArduPilot's JSON physics backend sends binary servo frames (16 or 32
 * PWM channels with a frame rate and a frame counter) and takes back one JSON line of sensor data.
 * Betaflight's SITL sends a 68-byte motor packet and takes a 144-byte state packet and a 40-byte RC
 * packet. All binary data is little-endian. ModePwm lists the mode-channel pulse of each flight
 * mode that the session can select; the SITL helper configures the firmware's modes on the same
 * values.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace CalroNia
{
    internal sealed class FirmwareWire
    {
        /// <summary>
        /// Mode-channel PWM per flight mode, in the firmware's mode bands: index 0 self-levels
        /// (ArduCopter Stabilize in FLTMODE1, Betaflight ANGLE), 1 is the middle band (AltHold,
        /// HORIZON) and 2 the high band (Acro, Betaflight's rate mode).
        /// </summary>
        internal static readonly ushort[] ModePwm = { 1000, 1500, 2000 };

        /// <summary>
        /// Magic numbers of ArduPilot's servo frames: 18458 with 16 channels (40 bytes), 29569 with
        /// 32 channels (72 bytes).
        /// </summary>
        const ushort Magic16 = 18458, Magic32 = 29569;
        const int BetaflightMotorBytes = 68, BetaflightStateBytes = 144, BetaflightRcBytes = 40;
        /// <summary>
        /// RC channels ArduPilot takes in the JSON line (rc_1 … rc_12).
        /// </summary>
        const int ArduRcChannels = 12;
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Reused for every JSON line, so a step allocates no new builder.
        /// </summary>
        readonly StringBuilder text = new StringBuilder(768);

        /// <summary>
        /// Reads a servo frame &lt;HHI16H&gt; or &lt;HHI32H&gt;: magic, frame rate, frame count and
        /// PWM in µs. A datagram whose size does not match its magic is refused, as is one with
        /// more channels than pwm holds.
        /// </summary>
        internal static bool ReadArduPilot(byte[] data, int length, float[] pwm, out int channels, out int rate, out uint frame)
        {
            channels = rate = 0;
            frame = 0;
            if (data == null || length < 8 || length > data.Length) return false;
            ushort magic = BinaryPrimitives.ReadUInt16LittleEndian(data);
            int count = magic == Magic16 && length == 40 ? 16 : magic == Magic32 && length == 72 ? 32 : 0;
            if (count == 0 || count > pwm.Length) return false;
            rate = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2));
            frame = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4));
            for (int i = 0; i < count; i++) pwm[i] = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8 + 2 * i));
            channels = count;
            return true;
        }

        /// <summary>
        /// Reads the 68-byte motor packet &lt;H2x16f&gt;: motor count, two bytes of padding, then
        /// sixteen PWM values in µs as floats (1000 is idle). The count is clamped to the sixteen
        /// values carried and to pwm's length; a packet of another size or with a non-finite value
        /// is refused.
        /// </summary>
        internal static bool ReadBetaflight(byte[] data, int length, float[] pwm, out int channels)
        {
            channels = 0;
            if (data == null || length != BetaflightMotorBytes || length > data.Length) return false;
            int count = Math.Min(BinaryPrimitives.ReadUInt16LittleEndian(data), Math.Min(16, pwm.Length));
            for (int i = 0; i < 16; i++)
            {
                float value = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(4 + 4 * i));
                if (!float.IsFinite(value)) return false;
                if (i < count) pwm[i] = value;
            }
            channels = count;
            return true;
        }

        /// <summary>
        /// Writes the 144-byte state packet &lt;18d&gt;: time in s, gyro (FRD rad/s), specific force
        /// (FRD m/s², (0, 0, -9.81) at rest), attitude quaternion w, x, y, z (NED), velocity and
        /// position (NED, from launch) and static pressure in Pa. Returns its size.
        /// </summary>
        internal static int WriteBetaflightState(byte[] buffer, FirmwareSensors sample)
        {
            double[] values =
            {
                sample.time,
                sample.gyroFrd.x, sample.gyroFrd.y, sample.gyroFrd.z,
                sample.specificForceFrd.x, sample.specificForceFrd.y, sample.specificForceFrd.z,
                sample.orientationNed.w, sample.orientationNed.x, sample.orientationNed.y, sample.orientationNed.z,
                sample.velocityNed.x, sample.velocityNed.y, sample.velocityNed.z,
                sample.positionNed.x, sample.positionNed.y, sample.positionNed.z,
                sample.pressurePa
            };
            var span = buffer.AsSpan(0, BetaflightStateBytes);
            for (int i = 0; i < values.Length; i++) BinaryPrimitives.WriteDoubleLittleEndian(span.Slice(8 * i), values[i]);
            return BetaflightStateBytes;
        }

        /// <summary>
        /// Writes the 40-byte RC packet &lt;d16H&gt;: time in s and sixteen channels in µs; channels
        /// past the end of rc are sent as 0. Returns its size.
        /// </summary>
        internal static int WriteBetaflightRc(byte[] buffer, double time, ushort[] rc)
        {
            var span = buffer.AsSpan(0, BetaflightRcBytes);
            BinaryPrimitives.WriteDoubleLittleEndian(span, time);
            for (int i = 0; i < 16; i++)
                BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(8 + 2 * i), i < rc.Length ? rc[i] : (ushort)0);
            return BetaflightRcBytes;
        }

        /// <summary>
        /// Writes one JSON line for ArduPilot, with a newline before and after, as ASCII into buffer
        /// and returns its size. Keys: timestamp, imu (gyro, accel_body), position, velocity,
        /// quaternion [w, x, y, z], velocity_wind, battery and, only while rcValid, rc_1 … rc_12.
        /// The firmware finds keys by plain text search, so velocity precedes velocity_wind and
        /// rc_1 precedes rc_10. Numbers use the invariant culture.
        /// </summary>
        internal int WriteArduPilot(byte[] buffer, FirmwareSensors sample, ushort[] rc, bool rcValid)
        {
            text.Clear();
            text.Append("\n{\"timestamp\":").Append(sample.time.ToString("R", Invariant));
            text.Append(",\"imu\":{\"gyro\":");
            Vector(sample.gyroFrd.x, sample.gyroFrd.y, sample.gyroFrd.z);
            text.Append(",\"accel_body\":");
            Vector(sample.specificForceFrd.x, sample.specificForceFrd.y, sample.specificForceFrd.z);
            text.Append("},\"position\":");
            Vector(sample.positionNed.x, sample.positionNed.y, sample.positionNed.z);
            text.Append(",\"velocity\":");
            Vector(sample.velocityNed.x, sample.velocityNed.y, sample.velocityNed.z);
            text.Append(",\"quaternion\":[").Append(Number(sample.orientationNed.w)).Append(',');
            Vector(sample.orientationNed.x, sample.orientationNed.y, sample.orientationNed.z, false);
            text.Append(",\"velocity_wind\":");
            Vector(sample.windNed.x, sample.windNed.y, sample.windNed.z);
            text.Append(",\"battery\":{\"voltage\":").Append(Number(sample.voltage))
                .Append(",\"current\":").Append(Number(sample.current)).Append('}');
            if (rcValid)
            {
                text.Append(",\"rc\":{");
                for (int i = 0; i < ArduRcChannels && i < rc.Length; i++)
                    text.Append(i == 0 ? "\"rc_" : ",\"rc_").Append(i + 1).Append("\":").Append(rc[i]);
                text.Append('}');
            }
            text.Append("}\n");
            return Encoding.ASCII.GetBytes(text.ToString(), 0, text.Length, buffer, 0);
        }

        /// <summary>
        /// Appends [x,y,z]; with open false, only the values and the closing bracket.
        /// </summary>
        void Vector(float x, float y, float z, bool open = true)
        {
            if (open) text.Append('[');
            text.Append(Number(x)).Append(',').Append(Number(y)).Append(',').Append(Number(z)).Append(']');
        }

        static string Number(float value) => value.ToString("R", Invariant);
    }
}
