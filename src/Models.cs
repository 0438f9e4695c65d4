/*
 * Holds serialisable motor, propeller and bench-table data and the Powertrain routines that turn a
 * PWM duty, pack voltage and air density into a steady MotorPoint. Powertrain.Evaluate uses the
 * bench table through Interpolate when a curve with at least three samples is given, and otherwise
 * solves the motor–propeller speed equation; both paths cap supply current by bisection. ParseCsv
 * builds a ThrustCurve and ends with Validate. The other helpers cover pack terminal voltage,
 * polarisation, open-circuit voltage, air density and controller axis normalisation.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CalroNia
{
    /// <summary>Brushless motor parameters.</summary>
    [Serializable]
    public sealed class MotorSpec
    {
        public bool electricalValuesEstimated;
        /// <summary>
        /// kv is in RPM per volt; Evaluate turns it into the torque constant kt.
        /// </summary>
        public string id = "hw2207-1750"; public string name = "Hobbywing 2207 Race Pro 1750 KV"; public double kv = 1750; public double massKg = 0.03179;
        public double resistanceOhm = 0.065; public double noLoadCurrentA = 0.8; public double maxCurrentA = 39.75;
        public double responseS = 0.040; public double thermalCapacityJK = 22; public double coolingWK = 0.6;
        public int minimumCells = 4; public int maximumCells = 6; public string source = "https://www.hobbywing.com/products/xrotor-race-pro-2207176";
        /// <summary>
        /// A shallow copy is enough here because every field is a value type or an immutable
        /// string.
        /// </summary>
        public MotorSpec Clone() { return (MotorSpec)MemberwiseClone(); }
    }

    /// <summary>Propeller geometry and coefficients relative to a reference pitch and blade count.</summary>
    [Serializable]
    public sealed class PropSpec
    {
        /// <summary>
        /// The reference pitch and blade count are where ct and cp apply; Evaluate scales thrust by
        /// pitch ratio^0.6 and torque by pitch ratio^1.1, and both linearly by blade ratio.
        /// </summary>
        public double diameterInch = 5.0, pitchInch = 4.3, referencePitchInch = 4.3;
        public double ct = 0.110, cp = 0.055;
        public int blades = 3, referenceBlades = 3;
        public PropSpec Clone() { return (PropSpec)MemberwiseClone(); }
    }

    /// <summary>Steady-state motor operating point.</summary>
    public struct MotorPoint { public double thrustN, currentA, rpm, shaftPowerW, lossW, torqueNm, escLossW; public MotorPoint(double t,double a,double rpm,double shaft,double loss,double torque=0,double escLoss=0){thrustN=t;currentA=a;this.rpm=rpm;shaftPowerW=shaft;lossW=loss;torqueNm=torque;escLossW=escLoss;} }

    /// <summary>One steady-state bench point at a commanded throttle.</summary>
    [Serializable]
    public sealed class ThrustSample
    {
        /// <summary>
        /// throttle is a fraction from 0 to 1 and thrustN is in newtons.
        /// </summary>
        public double throttle, thrustN, currentA, rpm;
        public ThrustSample() { }
        public ThrustSample(double u, double t, double a, double r) { throttle = u; thrustN = t; currentA = a; rpm = r; }
    }

    /// <summary>Measured thrust/current/RPM table recorded at a known reference
    /// battery voltage and air density. RPM is scaled linearly by V/Vref and
    /// thrust/current by (V/Vref)^2 * ρ/ρref.</summary>
    [Serializable]
    public sealed class ThrustCurve
    {
        public string name = "User bench data";
        public string source = "";
        public double referenceVoltage = 22.2;
        public double referenceDensity = 1.225;
        /// <summary>Lowest commanded duty point actually measured. Below it,
        /// shaft power is extrapolated from that anchor by the cube of the speed ratio.</summary>
        public double minimumMeasuredThrottle = 0;
        public List<ThrustSample> samples = new List<ThrustSample>();
        /// <summary>
        /// Samples are copied one by one, so editing the clone's table leaves the original
        /// unchanged.
        /// </summary>
        public ThrustCurve Clone() { var c = (ThrustCurve)MemberwiseClone(); c.samples = new List<ThrustSample>(); foreach (var s in samples) c.samples.Add(new ThrustSample(s.throttle, s.thrustN, s.currentA, s.rpm)); return c; }
        public void Validate()
        {
            // The reference voltage must lie within 3–100 V and the density within 0.4–2 kg/m³.
            if (!Powertrain.Finite(referenceVoltage) || referenceVoltage < 3 || referenceVoltage > 100 || !Powertrain.Finite(referenceDensity) || referenceDensity < 0.4 || referenceDensity > 2) throw new ArgumentException(Loc.T("Проверьте напряжение и плотность воздуха стенда."));
            if (samples == null || samples.Count < 3 || samples.Count > 250) throw new ArgumentException(Loc.T("Таблица должна содержать от 3 до 250 строк."));
            if (!Powertrain.Finite(minimumMeasuredThrottle) || minimumMeasuredThrottle < 0 || minimumMeasuredThrottle > 1) throw new ArgumentException(Loc.T("Неверный измеренный диапазон газа."));
            // Starting at -1 lets the first row pass the monotonic checks.
            double previousU = -1, previousT = -1, previousA = -1, previousR = -1;
            foreach (var s in samples)
            {
                // NaN/Infinity bypass naive arithmetic comparisons; validate
                // each field before the monotonic checks below.
                if (s == null || !Powertrain.Finite(s.throttle) || !Powertrain.Finite(s.thrustN) || !Powertrain.Finite(s.currentA) || !Powertrain.Finite(s.rpm) || s.throttle < 0 || s.throttle > 1 || s.throttle <= previousU || s.thrustN < previousT || s.thrustN > 3000 || s.currentA < 0 || s.currentA < previousA || s.currentA > 600 || s.rpm < 0 || s.rpm < previousR || s.rpm > 250000) throw new ArgumentException(Loc.T("Некорректные данные: газ должен возрастать; тяга, ток и RPM не убывают; все значения конечные и неотрицательные."));
                previousU = s.throttle; previousT = s.thrustN; previousA = s.currentA; previousR = s.rpm;
            }
            // The table must run from zero throttle with zero thrust up to full throttle, so
            // Interpolate always has both ends.
            if (samples[0].throttle != 0 || samples[0].thrustN != 0 || samples[samples.Count - 1].throttle != 1) throw new ArgumentException(Loc.T("Нужны 0% газа с нулевой тягой и 100% газа."));
        }
        /// <summary>Measurements at one battery voltage; thrust in grams-force
        /// is converted to newtons. Header lines begin with '#'.</summary>
        public static ThrustCurve ParseCsv(string text, string name)
        {
            // Splitting on both CR and LF and dropping empty entries handles CRLF, LF and blank
            // lines alike.
            var lines = text.Trim().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            var curve = new ThrustCurve { name = name };
            bool data = false; double firstVoltage = -1;
            foreach (string rawLine in lines)
            {
                // Strips a leading byte-order mark before the comment and header checks.
                string line = rawLine.Trim().TrimStart('\uFEFF');
                if (line.StartsWith("#"))
                {
                    // Substring lengths match the prefix lengths, and a malformed number throws
                    // from double.Parse.
                    if (line.StartsWith("# density_kg_m3=")) curve.referenceDensity = double.Parse(line.Substring(16), CultureInfo.InvariantCulture);
                    if (line.StartsWith("# source_url=")) curve.source = line.Substring(13);
                    // Converts percent to a fraction: 12.5 becomes 0.125.
                    if (line.StartsWith("# measured_min_throttle_pct=")) curve.minimumMeasuredThrottle = double.Parse(line.Substring(28), CultureInfo.InvariantCulture) / 100;
                    continue;
                }
                // The first non-comment line must be exactly this header, or parsing stops.
                if (!data) { if (line != "throttle_pct,thrust_g,current_a,rpm,voltage_v") throw new FormatException("CSV: throttle_pct,thrust_g,current_a,rpm,voltage_v"); data = true; continue; }
                var f = line.Split(',');
                if (f.Length != 5) throw new FormatException(Loc.T("CSV: нужны пять столбцов."));
                var values = new double[5];
                for (int i = 0; i < 5; i++) if (!double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) throw new FormatException(Loc.T("CSV: десятичный разделитель — точка."));
                // Patterns such as nan/infinity parse as floating-point values.
                // Reject them before SI conversion—a table must be physical.
                foreach (double v in values) if (!Powertrain.Finite(v)) throw new FormatException(Loc.T("CSV содержит нечисловое или бесконечное значение."));
                // The first row's voltage becomes the reference; every later row must match it
                // within 0.01 V.
                if (firstVoltage < 0) firstVoltage = values[4];
                if (Math.Abs(firstVoltage - values[4]) > 0.01) throw new FormatException(Loc.T("Используйте измерения при одном напряжении."));
                // Converts percent and grams-force: 50 and 1000 become 0.5 and 9.80665 N.
                curve.samples.Add(new ThrustSample(values[0] / 100.0, values[1] * Powertrain.G / 1000.0, values[2], values[3]));
            }
            // With no data rows the reference voltage stays -1, so Validate throws
            // ArgumentException rather than FormatException.
            curve.referenceVoltage = firstVoltage; curve.Validate(); return curve;
        }
    }

    public static class Powertrain
    {
        public const double G = 9.80665;
        /// <summary>ESC efficiency applied to every motor.</summary>
        public const double EscEfficiency = 0.97;
        public static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        public static double Clamp(double x, double lo, double hi) { return Math.Max(lo, Math.Min(hi, x)); }
        /// <summary>
        /// Applies a barometric pressure ratio floored at 0.4 and the ideal-gas law; 0 m at 15 °C
        /// gives about 1.225 kg/m³.
        /// </summary>
        public static double AirDensity(double elevationM, double temperatureC, double aglM = 0) { return 101325.0 * Math.Pow(Math.Max(0.4, 1 - 0.0000225577 * (elevationM + Math.Max(0, aglM))), 5.25588) / (287.05 * (temperatureC + 273.15)); }
        /// <summary>Steady-state motor point for a PWM duty. Uses the measured
        /// thrust curve when given, otherwise the propeller coefficient model;
        /// supply current is limited to the lower of the motor and ESC ratings.</summary>
        public static MotorPoint Evaluate(double duty, double voltage, double rho, MotorSpec motor, PropSpec prop, double escA, double temperature = 25, ThrustCurve curve = null, double thrustFactor = 1, double torqueFactor = 1)
        {
            duty = Clamp(duty, 0, 1);
            // CurrentAt reads qCoeff, so it may only be called after the coefficient path assigns
            // it.
            double qCoeff;
            if (duty < 1e-4 || voltage <= 0 || rho <= 0) return new MotorPoint();
            // The effective supply-current limit is the lower of the motor and ESC ratings.
            double maximum = Math.Min(motor.maxCurrentA, escA);
            // Copper resistance rises 0.393% per kelvin, with the factor floored at 0.2; at 75 °C
            // it is 1.1965 times the nominal value.
            double resistance = motor.resistanceOhm * Math.Max(0.2, 1 + 0.00393 * (temperature - 25));
            // kt in N·m/A from kv: 1750 KV gives about 0.005457.
            double kt = 60.0 / (motor.kv * Math.PI * 2);
            // Supply current comes from the power balance: shaft, copper and iron power divided by
            // V·EscEfficiency.
            double CurrentAt(double omega) { double torque = qCoeff * omega * omega; double equivalentCurrent = torque / kt + motor.noLoadCurrentA; return (torque * omega + equivalentCurrent * equivalentCurrent * resistance + motor.noLoadCurrentA * kt * omega) / (voltage * EscEfficiency); }
            if (curve != null && curve.samples.Count >= 3)
            {
                // Charging a 22.2 V table at 25.2 V scales RPM by 1.135 and current and thrust by
                // about 1.289 at equal density.
                double voltageScale = voltage / curve.referenceVoltage, densityScale = rho / curve.referenceDensity, currentScale = voltageScale * voltageScale * densityScale;
                // Below this anchor duty, shaft power is extrapolated rather than taken from the
                // table.
                double anchorDuty = Math.Max(curve.minimumMeasuredThrottle, curve.samples[1].throttle);
                MotorPoint AtDuty(double command)
                {
                    if (command < 1e-4) return new MotorPoint();
                    var measured = Interpolate(curve, command);
                    // Thrust uses the same voltage² and density scaling as current, then
                    // thrustFactor.
                    double supplyCurrent = measured.i * currentScale, thrust = measured.t * currentScale * thrustFactor;
                    // Bench electrical input is known directly; shaft power is
                    // that input minus winding and iron losses.
                    double rpm = measured.r * voltageScale;
                    double omegaMeasured = rpm * Math.PI / 30; double input = supplyCurrent * voltage * EscEfficiency;
                    // Motor-side current is supply current divided by duty; its copper loss plus
                    // iron loss is capped at the electrical input, so shaft power is never
                    // negative.
                    double motorCurrent = supplyCurrent * EscEfficiency / Math.Max(0.01, command); double loss = Math.Min(input, motorCurrent * motorCurrent * resistance + motor.noLoadCurrentA * kt * omegaMeasured); double shaft = input - loss;
                    // Below the anchor, shaft power follows the cube of the speed ratio: at half
                    // the anchor speed it is one eighth.
                    if (command < anchorDuty)
                    {
                        var anchor = Interpolate(curve, anchorDuty);
                        double anchorSupplyCurrent = anchor.i * currentScale, anchorOmega = anchor.r * voltageScale * Math.PI / 30;
                        double anchorInput = anchorSupplyCurrent * voltage * EscEfficiency, anchorMotorCurrent = anchorSupplyCurrent * EscEfficiency / Math.Max(0.01, anchorDuty);
                        double anchorLoss = Math.Min(anchorInput, anchorMotorCurrent * anchorMotorCurrent * resistance + motor.noLoadCurrentA * kt * anchorOmega);
                        if (anchorOmega > 0.01) { shaft = Math.Min(input, (anchorInput - anchorLoss) * Math.Pow(omegaMeasured / anchorOmega, 3)); loss = input - shaft; }
                    }
                    // A stalled rotor turns all of its input into loss.
                    if (omegaMeasured <= 0.01) { loss += shaft; shaft = 0; }
                    // torqueFactor scales only shaft power; the loss term stays as measured.
                    shaft *= torqueFactor;
                    double power = (shaft + loss) / EscEfficiency;
                    // Dividing the power in watts by voltage gives amps.
                    return new MotorPoint(thrust, power / voltage, rpm, shaft, loss, omegaMeasured > 0.01 ? shaft / omegaMeasured : 0, power * (1 - EscEfficiency));
                }
                var value = AtDuty(duty);
                if (value.currentA <= maximum) return value;
                double low = 0, high = duty;
                // Bisects duty over 28 halvings, treating supply current as rising with duty.
                for (int i = 0; i < 28; i++) { double m = (low + high) * 0.5; if (AtDuty(m).currentA > maximum) high = m; else low = m; }
                // Returns the lower bound, so the result never exceeds the limit.
                return AtDuty(low);
            }
            double d = prop.diameterInch * 0.0254, pitch = prop.pitchInch / prop.referencePitchInch, blades = (double)prop.blades / prop.referenceBlades;
            // Propeller torque Q = cp·ρ·n²·D⁵ with n = ω/2π, which gives the 8π³ denominator.
            qCoeff = torqueFactor * prop.cp * Math.Pow(pitch, 1.1) * blades * rho * Math.Pow(d, 5) / (8 * Math.Pow(Math.PI, 3));
            // Steady state: R*qCoeff/kt*ω² + kt*ω + (R*I0 − duty*V) = 0; take the positive root.
            double A = resistance * qCoeff / kt, B = kt, C = resistance * motor.noLoadCurrentA - duty * voltage;
            // When duty·V cannot overcome the no-load voltage drop I0·R, the motor does not turn.
            if (C >= 0) return new MotorPoint();
            // The form -2C/(B+√…) gives the positive root without the cancellation of the textbook
            // formula.
            double omega = -2 * C / (B + Math.Sqrt(B * B - 4 * A * C));
            // If the no-load copper loss alone exceeds the limit at standstill, no operating point
            // fits.
            if (CurrentAt(0) > maximum) return new MotorPoint();
            if (CurrentAt(omega) > maximum)
            {
                // Bisect for the highest speed whose supply current fits the limit.
                double lowOmega = 0, highOmega = omega;
                for (int i = 0; i < 28; i++) { double m = (lowOmega + highOmega) * 0.5; if (CurrentAt(m) > maximum) highOmega = m; else lowOmega = m; }
                omega = (lowOmega + highOmega) * 0.5;
            }
            double torque = qCoeff * omega * omega; double equivalentTorqueCurrent = torque / kt + motor.noLoadCurrentA; double resistanceHeat = equivalentTorqueCurrent * equivalentTorqueCurrent * resistance, iron = motor.noLoadCurrentA * kt * omega, shaft = torque * omega;
            double power = (shaft + resistanceHeat + iron) / EscEfficiency;
            // Thrust = ct·ρ·n²·D⁴, scaled by pitch ratio^0.6, blade ratio and thrustFactor; RPM is
            // ω·60/2π.
            return new MotorPoint(thrustFactor * prop.ct * Math.Pow(pitch, .6) * blades * rho * Math.Pow(omega / (2 * Math.PI), 2) * Math.Pow(d, 4), power / voltage, omega * 60 / (2 * Math.PI), shaft, resistanceHeat + iron, torque, power * (1 - EscEfficiency));
        }
        static (double t, double i, double r) Interpolate(ThrustCurve curve, double duty)
        {
            // Finds the first segment whose upper throttle reaches the duty, stopping at the last
            // segment.
            int i = 1; for (; i < curve.samples.Count - 1 && curve.samples[i].throttle < duty; i++) { }
            // Validated, strictly increasing throttle keeps the denominator nonzero; a duty
            // outside the table clamps to the nearest end.
            var a = curve.samples[i - 1]; var b = curve.samples[i]; double f = Clamp((duty - a.throttle) / (b.throttle - a.throttle), 0, 1);
            return (a.thrustN + (b.thrustN - a.thrustN) * f, a.currentA + (b.currentA - a.currentA) * f, a.rpm + (b.rpm - a.rpm) * f);
        }
        /// <summary>Terminal voltage for a simultaneous pack load: solves V=OCV−I(V)R
        /// for any current that may depend on that voltage.</summary>
        public static double SolvePackVoltage(double openCircuit, double resistance, Func<double, double> loadCurrent)
        {
            if (!Finite(openCircuit) || openCircuit < 0 || !Finite(resistance) || resistance < 0)
                throw new ArgumentException(Loc.T("Некорректные параметры аккумулятора."));
            if (resistance == 0 || openCircuit == 0) return openCircuit;
            // The terminal voltage is searched over [0, OCV]; 28 halvings narrow a 25 V range to
            // about 0.1 µV.
            double low = 0, high = openCircuit;
            for (int i = 0; i < 28; i++)
            {
                double middle = (low + high) * 0.5;
                double current = loadCurrent(middle);
                if (!Finite(current) || current < 0)
                    throw new ArgumentException(Loc.T("Ток нагрузки должен быть конечным и неотрицательным."));
                // If the drop at this voltage would overshoot the open-circuit voltage, the true
                // voltage is lower.
                if (middle + resistance * current > openCircuit) high = middle; else low = middle;
            }
            return (low + high) * 0.5;
        }
        /// <summary>Autopilot/flight-computer current draw.</summary>
        public static double AvionicsCurrent(double voltage) { return 0.35 * Clamp(voltage / 5.0, 0, 1); }

        /// <summary>Exact step of `v' = (I*R - v)/tau` over dt, stable for any time step.</summary>
        public static double AdvancePolarization(double previousV, double currentA, double resistanceOhm, double timeConstantS, double dt)
        {
            // Zero resistance means no polarisation voltage.
            if (resistanceOhm == 0) return 0;
            double target = currentA * resistanceOhm;
            // Moves toward I·R exponentially: with dt equal to the time constant, it covers about
            // 63% of the gap.
            return target + (previousV - target) * Math.Exp(-dt / timeConstantS);
        }

        /// <summary>Open-circuit voltage of a pack of Li–ion cells in series versus state of charge [0,1].</summary>
        public static double OpenCircuitVoltage(double soc, int cells)
        {
            double s = Clamp(soc, 0, 1);
            // Each cell ranges from 3.25 V empty to about 4.2 V at full charge.
            return cells * (3.25 + 0.47 * (1 - Math.Exp(-s * 16)) + 0.30 * s + 0.18 * Math.Pow(s, 8));
        }

        /// <summary>Raw controller normalization with center deadzone and expo:
        /// output = (1-expo)*x + expo*x^3, x in [-1,1].</summary>
        public static double NormalizeAxis(double raw, double min, double center, double max, bool inverted, bool throttle, double deadzone, double expo)
        {
            // Invalid calibration or input returns NaN instead of throwing.
            if (!Finite(raw) || !Finite(min) || !Finite(max) || !Finite(center) || !Finite(deadzone) || !Finite(expo) || max - min < 0.1 || center <= min || center >= max || deadzone < 0 || deadzone >= 1 || expo < 0 || expo > 1) return double.NaN;
            if (throttle)
            {
                double v = Clamp((raw - min) / (max - min), 0, 1); if (!inverted) return v; return 1 - v;
            }
            // Each half-range is scaled separately, so an off-centre stick still reaches ±1; with
            // min 1000, centre 1500, max 2000 and raw 1750 the result is 0.5.
            double n = Clamp((raw - center) / Math.Max(0.01, raw >= center ? max - center : center - min), -1, 1);
            if (inverted) n = -n;
            // The part outside the deadzone is rescaled to start at zero: 0.5 with a deadzone of
            // 0.1 becomes about 0.444.
            n = Math.Abs(n) < deadzone ? 0 : Math.Sign(n) * (Math.Abs(n) - deadzone) / (1 - deadzone);
            // With expo 0.5, an input of 0.5 gives 0.25 + 0.0625 = 0.3125.
            return (1 - expo) * n + expo * n * n * n;
        }
    }
}
