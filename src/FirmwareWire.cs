// INTERIM SKELETON - replaced by the SITL work (issue 7).
using System;
namespace CalroNia
{
    internal sealed class FirmwareWire
    {
        internal static ushort[] ModePwm = { 1000, 1500, 2000 };
        internal static bool ReadArduPilot(byte[] data, int length, float[] pwm, out int channels, out int rate, out uint frame) => throw new NotImplementedException();
        internal static bool ReadBetaflight(byte[] data, int length, float[] pwm, out int channels) => throw new NotImplementedException();
        internal static int WriteBetaflightState(byte[] buffer, FirmwareSensors sample) => throw new NotImplementedException();
        internal static int WriteBetaflightRc(byte[] buffer, double time, ushort[] rc) => throw new NotImplementedException();
        internal int WriteArduPilot(byte[] buffer, FirmwareSensors sample, ushort[] rc, bool rcValid) => throw new NotImplementedException();
    }
}
