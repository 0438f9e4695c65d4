/*
 * Models a drone and its weather as validated, JSON-serialisable settings and turns them into
 * physical quantities and quick performance figures. DroneConfig holds the airframe, drive,
 * battery and control values; from them it derives total mass, centre of mass, the inertia tensor
 * and rotor positions. Estimate.Calculate combines those with EnvironmentConfig's air density and
 * the Powertrain model to bisect for hover throttle, current and endurance, and Warnings reuses
 * that estimate. Presets builds ready configurations by cloning and editing one another, and
 * AppPaths picks the data folders and saves or loads configs, always running Validate, which may
 * also normalise fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CalroNia
{
    /// <summary>
    /// Wing and cruise-propulsion settings, read only when the airframe is QuadPlane.
    /// </summary>
    [Serializable]
    public sealed class VtolSpec
    {
        public float wingAreaM2 = .62f;
        public float spanM = 1.85f;
        public float cruiseSpeedMs = 16f;
        public float liftSlope = 4.2f;
        public float stallAngleDeg = 15f;
        public float zeroLiftOffset = .31f;
        public float parasiticDrag = .035f;
        public MotorSpec pusherMotor = new MotorSpec { id = "vtol-pusher", name = "Cruise motor", kv = 1100, massKg = .075, resistanceOhm = .063, noLoadCurrentA = .9, maxCurrentA = 42, responseS = .18, electricalValuesEstimated = true };
        public PropSpec pusherProp = new PropSpec { diameterInch = 9, pitchInch = 6, referencePitchInch = 6, ct = .09, cp = .045 };
        /// <summary>
        /// MemberwiseClone copies the numbers, but the motor and prop are objects, so they are
        /// cloned too; without that, editing a cloned preset's pusher would change the original.
        /// </summary>
        public VtolSpec Clone()
        {
            var v = (VtolSpec)MemberwiseClone();
            v.pusherMotor = pusherMotor?.Clone();
            v.pusherProp = pusherProp?.Clone();
            return v;
        }
        public void Validate()
        {
            DroneConfig.Check(wingAreaM2, .08, 12, "S"); DroneConfig.Check(spanM, .3, 10, Loc.T("Размах крыла, м"));
            DroneConfig.Check(cruiseSpeedMs, 8, 40, Loc.T("Переходная скорость, м/с")); DroneConfig.Check(liftSlope, 2, 8, "dCl/dα");
            DroneConfig.Check(stallAngleDeg, 8, 25, Loc.T("Угол сваливания, °")); DroneConfig.Check(zeroLiftOffset, 0, .7, "Cl₀");
            DroneConfig.Check(parasiticDrag, .005, .25, "Cd₀");
            // The null check must come before ValidateDrive, which dereferences both objects.
            if (pusherMotor == null || pusherProp == null) throw new ArgumentException(Loc.T("Задайте маршевый двигатель и винт."));
            DroneConfig.ValidateDrive(pusherMotor, pusherProp);
        }
    }
    [Serializable]
    public sealed class DroneConfig
    {
        /// <summary>
        /// Validate rejects any value but 1.
        /// </summary>
        public int schema = 1;
        public string name = "FPV Scout 5 inch";
        public AirframeKind airframe = AirframeKind.Multirotor;
        /// <summary>
        /// Validate allows only 4, 6 or 8, and requires 8 for CoaxialX8 and 4 for QuadPlane.
        /// </summary>
        public int rotorCount = 4;
        public VtolSpec vtol = new VtolSpec();
        public float frameDiameterM = .235f;
        public float frameMassKg = .25f;
        public float batteryMassKg = .22f;
        public float payloadKg = 0;
        public Vector3 payloadOffsetM = Vector3.zero;
        public bool explicitCenterOfMass = false;
        public Vector3 centerOfMassM = Vector3.zero;
        public MotorSpec motor = new MotorSpec();
        public PropSpec prop = new PropSpec();
        public int cells = 6;
        public float capacityMah = 1300;
        public float packResistanceOhm = .025f;
        public float packPolarizationOhm = 0;
        public float escCurrentA = 45;
        public float packRelaxationS = 2;
        public Vector3 dragAreaM2 = new Vector3(.03f, .055f, .035f);
        public float maximumRateDeg = 420;
        public float angleLimitDeg = 42;
        public float rateP = 16, rateI = 2, rateD = .04f, angleP = 5;
        /// <summary>
        /// A zero component falls back to maximumRateDeg; a nonzero one must lie in 30…1200.
        /// </summary>
        public Vector3 axisRatesDeg = Vector3.zero; // roll, pitch, yaw; zero => legacy maximum.
        /// <summary>
        /// Example: all axis rates zero and maximumRateDeg 420 give (420, 252, 420), because pitch
        /// falls back to 60 % of the maximum.
        /// </summary>
        public Vector3 RateLimitsDeg => new Vector3(axisRatesDeg.x > 0 ? axisRatesDeg.x : maximumRateDeg,
            axisRatesDeg.y > 0 ? axisRatesDeg.y : maximumRateDeg * .6f,
            axisRatesDeg.z > 0 ? axisRatesDeg.z : maximumRateDeg);
        public bool explicitInertia = false;
        public Vector3 inertiaKgM2 = new Vector3(.004f, .007f, .004f);
        // Off-diagonal products, diagonals + products; advanced imported/measured airframes.
        public Vector3 inertiaProductsKgM2 = Vector3.zero;
        public ControlMode mode = ControlMode.Acro;
        public ThrustCurve thrustCurve = null;
        public bool IsVtol => airframe == AirframeKind.QuadPlane;
        public bool IsCoaxial => airframe == AirframeKind.CoaxialX8;
        /// <summary>
        /// Scales total thrust: eight coaxial rotors with 0.83 lift like 6.64 single rotors.
        /// </summary>
        internal float CoaxialThrustFactor => IsCoaxial ? .83f : 1; // Coaxial spacing - not simple thrust doubling.
        internal static readonly Vector3 WingCenterM = new Vector3(0, .06f, .04f);
        /// <summary>
        /// The wing is modelled as 35 % of frameMassKg, a share of the frame rather than extra
        /// mass, so MassKg does not add it. Example: a 1.3 kg frame gives a 0.455 kg wing.
        /// </summary>
        float WingMassKg => IsVtol ? frameMassKg * .35f : 0;
        /// <summary>
        /// Places the pusher behind the frame. Example: a 1.28 m frame and 9-inch prop give z =
        /// -0.7104 - 0.02286 = -0.733 m.
        /// </summary>
        internal Vector3 PusherPositionM => new Vector3(0, .095f, -frameDiameterM * .555f - (float)vtol.pusherProp.diameterInch * .00254f);
        public float MassKg => frameMassKg + batteryMassKg + payloadKg + (float)motor.massKg * rotorCount + (IsVtol ? (float)vtol.pusherMotor.massKg : 0);
        /// <summary>
        /// Frame, battery and evenly spaced motors are treated as centred at the origin, so only
        /// payload, wing and pusher move the centre. Example with the VTOL preset (2.951 kg): (0,
        /// 0.00643, -0.0368) / 2.951 ≈ (0, 0.0022, -0.0125) m.
        /// </summary>
        public Vector3 CenterOfMass
        {
            get
            {
                if (explicitCenterOfMass) return centerOfMassM;
                Vector3 s = payloadOffsetM * payloadKg;
                if (IsVtol) s += WingCenterM * WingMassKg + PusherPositionM * (float)vtol.pusherMotor.massKg;
                // The 0.01 kg floor keeps the division finite if the mass is zero.
                return s / Mathf.Max(.01f, MassKg);
            }
        }
        /// <summary>
        /// Only the diagonal is returned; any products of inertia are dropped.
        /// </summary>
        public Vector3 Inertia => Tensor.diagonal;
        public InertiaTensor Tensor
        {
            get
            {
                if (explicitInertia) return new InertiaTensor(inertiaKgM2, inertiaProductsKgM2);
                // Motors form a ring of radius r in the horizontal plane, so the vertical axis (y)
                // gets m r² and the horizontal axes m r²/2, hence the doubled motorI in y.
                float r = frameDiameterM / 2, motorI = (float)motor.massKg * rotorCount * r * r / 2;
                // The wing share is taken out of the body and added below as a plate with its own
                // offset.
                float bodyMass = frameMassKg - WingMassKg + batteryMassKg;
                float body = bodyMass * r * r * .12f;
                var t = new InertiaTensor(new Vector3(body + motorI, body * 1.4f + motorI * 2f, body + motorI), Vector3.zero);
                // Point masses are placed relative to the centre of mass; the body and motors sit
                // at the origin, so their offset is -CenterOfMass.
                t.AddPointMass(payloadKg, payloadOffsetM - CenterOfMass);
                t.AddPointMass(bodyMass + (float)motor.massKg * rotorCount, -CenterOfMass);
                if (IsVtol)
                {
                    // The wing is a thin plate: chord = area / span. Example: 0.62 / 1.85 = 0.335
                    // m, so with 0.455 kg, wing ≈ 0.0043 and span ≈ 0.130 kg·m².
                    float chord = vtol.wingAreaM2 / vtol.spanM, wing = WingMassKg * chord * chord / 12, span = WingMassKg * vtol.spanM * vtol.spanM / 12;
                    t.diagonal += new Vector3(wing, wing + span, span);
                    t.AddPointMass(WingMassKg, WingCenterM - CenterOfMass);
                    t.AddPointMass((float)vtol.pusherMotor.massKg, PusherPositionM - CenterOfMass);
                }
                return t;
            }
        }
        /// <summary>
        /// Rotors are spaced evenly on a circle of diameter frameDiameterM, offset by half a step.
        /// Example for a quad with 0.235 m: rotor 0 at 45° is at (0.083, 0, 0.083).
        /// </summary>
        public Vector3 RotorPosition(int i)
        {
            // Coaxial frames have four arms with two rotors each: even indices above, odd below,
            // at ±4.5 % of the diameter.
            int pairs = IsCoaxial ? 4 : rotorCount;
            int pair = IsCoaxial ? i / 2 : i;
            float angle = Mathf.PI / pairs + pair * 2 * Mathf.PI / pairs;
            float vertical = IsCoaxial ? (i % 2 == 0 ? .045f : -.045f) : 0;
            return new Vector3(Mathf.Cos(angle) * .5f, vertical, Mathf.Sin(angle) * .5f) * frameDiameterM;
        }
        public DroneConfig Clone()
        {
            // Motor, prop, thrust curve and wing are cloned as well, so presets built from one
            // another can be edited independently.
            var c = (DroneConfig)MemberwiseClone(); c.motor = motor?.Clone(); c.prop = prop?.Clone(); c.thrustCurve = thrustCurve?.Clone(); c.vtol = vtol?.Clone(); return c;
        }
        /// <summary>
        /// Besides throwing ArgumentException on the first bad value, this normalises the config: a
        /// zero relaxation time becomes 2 s, an empty thrust curve becomes null, and the name is
        /// defaulted or cut to 80 characters.
        /// </summary>
        public void Validate()
        {
            if (!Enum.IsDefined(typeof(AirframeKind), airframe)) throw new ArgumentException(Loc.T("Неизвестный тип рамы."));
            if (IsCoaxial && rotorCount != 8 || IsVtol && rotorCount != 4) throw new ArgumentException(Loc.T("Число роторов не соответствует типу рамы."));
            if (IsVtol) (vtol ?? throw new ArgumentException(Loc.T("Задайте параметры крыла."))).Validate();
            if (!Enum.IsDefined(typeof(ControlMode), mode)) throw new ArgumentException(Loc.T("Неверный режим управления."));
            if (schema != 1 || motor == null || prop == null) throw new ArgumentException(Loc.T("Некорректный формат конфигурации."));
            if (rotorCount != 4 && rotorCount != 6 && rotorCount != 8) throw new ArgumentException(Loc.T("Поддерживаются 4, 6 или 8 роторов."));
            Check(frameDiameterM, .08, 8, Loc.T("Диагональ рамы")); Check(frameMassKg, .025, 120, Loc.T("Масса рамы"));
            Check(batteryMassKg, .02, 150, Loc.T("Масса аккумулятора")); Check(payloadKg, 0, 150, Loc.T("Нагрузка"));
            ValidateDrive(motor, prop); Check(cells, 1, 24, Loc.T("Число S"));
            Check(capacityMah, 100, 150000, Loc.T("Ёмкость")); Check(packResistanceOhm, .001, 2, Loc.T("Сопротивление АКБ"));
            Check(escCurrentA, 1, 600, Loc.T("Ток ESC")); Check(packPolarizationOhm, 0, 2, Loc.T("Поляризационное сопротивление АКБ"));
            // The relaxation time is checked only when polarisation is used or a time was set.
            // With both zero, the check is skipped and the next line sets it to 2 s.
            if (packPolarizationOhm > 0 || packRelaxationS != 0) Check(packRelaxationS, .05, 120, Loc.T("Время восстановления АКБ"));
            if (packRelaxationS == 0) packRelaxationS = 2;
            foreach (float v in new[] { axisRatesDeg.x, axisRatesDeg.y, axisRatesDeg.z })
                if (v != 0) Check(v, 30, 1200, Loc.T("Rate оси"));
            Check(maximumRateDeg, 30, 1200, Loc.T("Угловая скорость")); Check(angleLimitDeg, 5, 80, Loc.T("Наклон"));
            Check(rateP, 1, 80, "P"); Check(rateI, 0, 20, "I"); Check(rateD, 0, 2, "D"); Check(angleP, 1, 15, Loc.T("P горизонта"));
            foreach (float v in new[] { dragAreaM2.x, dragAreaM2.y, dragAreaM2.z }) Check(v, .001, 5, "CdA");
            foreach (float v in new[] { payloadOffsetM.x, payloadOffsetM.y, payloadOffsetM.z }) Check(v, -3, 3, Loc.T("Смещение нагрузки"));
            foreach (float v in new[] { centerOfMassM.x, centerOfMassM.y, centerOfMassM.z }) Check(v, -3, 3, Loc.T("Центр масс"));
            // A derived tensor puts masses at modelled positions, so it would not agree with a
            // measured centre of mass; a measured tensor is required with it.
            if (explicitCenterOfMass && !explicitInertia) throw new ArgumentException(Loc.T("Для измеренного центра масс задайте тензор относительно него."));
            // Runs after the mass and offset checks because the derived tensor reads them.
            Tensor.Validate();
            if (thrustCurve is { samples: { Count: > 0 } }) thrustCurve.Validate(); else thrustCurve = null;
            if (string.IsNullOrWhiteSpace(name)) name = "Custom drone";
            if (name.Length > 80) name = name.Substring(0, 80);
        }
        /// <summary>
        /// Shared by the lift drive and the VTOL pusher, so both face the same limits.
        /// </summary>
        internal static void ValidateDrive(MotorSpec motor, PropSpec prop)
        {
            Check(motor.kv, 40, 15000, "KV"); Check(motor.massKg, .002, 10, Loc.T("Масса мотора"));
            Check(motor.resistanceOhm, .001, 5, Loc.T("Сопротивление мотора")); Check(motor.noLoadCurrentA, 0, 20, Loc.T("Ток холостого хода"));
            Check(motor.maxCurrentA, 1, 600, Loc.T("Ток мотора")); Check(motor.responseS, .005, 1, Loc.T("Отклик мотора"));
            Check(motor.thermalCapacityJK, 1, 20000, Loc.T("Теплоёмкость мотора")); Check(motor.coolingWK, .01, 500, Loc.T("Охлаждение мотора"));
            Check(prop.diameterInch, 1, 80, Loc.T("Диаметр винта")); Check(prop.pitchInch, .2, 40, Loc.T("Шаг винта"));
            Check(prop.referencePitchInch, .2, 40, Loc.T("Опорный шаг винта")); Check(prop.referenceBlades, 2, 6, Loc.T("Опорное число лопастей"));
            Check(prop.ct, .01, .5, "Ct"); Check(prop.cp, .005, .5, "Cp"); if (prop.blades < 2 || prop.blades > 6) throw new ArgumentException(Loc.T("Число лопастей: 2–6."));
        }
        /// <summary>
        /// Integers are widened to double. Values Powertrain.Finite rejects fail, as do values
        /// outside min…max (inclusive). The message shows the label and the range.
        /// </summary>
        public static void Check(double value, double min, double max, string label)
        { if (!Powertrain.Finite(value) || value < min || value > max) throw new ArgumentException($"{label}{Loc.T(": диапазон ")}{min}…{max}"); }
        /// <summary>
        /// Unlike Validate, these are advisory messages; the config is still usable.
        /// </summary>
        public string[] Warnings(EnvironmentConfig env)
        {
            var w = new List<string>();
            if (cells < motor.minimumCells || cells > motor.maximumCells) w.Add(Loc.T("Число S вне паспортного диапазона двигателя."));
            // Adjacent rotors are D·sin(π/n) apart; a warning appears when the prop diameter
            // reaches 95 % of that. Example: D = 0.235 m, four rotors gives 0.158 m, so a 5-inch
            // prop (0.127 m) passes.
            if (prop.diameterInch * .0254 >= frameDiameterM * Math.Sin(Math.PI / (IsCoaxial ? 4 : rotorCount)) * .95) w.Add(Loc.T("Винты пересекаются или имеют слишком малый зазор."));
            var e = Estimate.Calculate(this, env);
            // Below 1.0 the drone cannot lift off; 1.0 to 1.6 leaves little thrust for control and
            // wind.
            if (e.thrustWeight < 1) w.Add(Loc.T("Тяги не хватает для взлёта.")); else if (e.thrustWeight < 1.6) w.Add(Loc.T("Малый запас тяги для управления и ветра."));
            if (motor.electricalValuesEstimated) w.Add(Loc.T("Часть электрических параметров мотора задана оценочно; см. паспорт и MODEL.md."));
            if (thrustCurve != null && thrustCurve.minimumMeasuredThrottle > 0) w.Add(Loc.T("Таблица тяги: ниже ") + (thrustCurve.minimumMeasuredThrottle * 100).ToString("F0") + Loc.T("% газа используется оценочная интерполяция."));
            return w.ToArray();
        }
    }
    [Serializable]
    public sealed class EnvironmentConfig
    {
        public SiteKind site = SiteKind.Downtown;
        public WeatherKind weather = WeatherKind.Clear;
        public float windSpeedMs = 0;
        public float windFromDeg = 270;
        public float gustMs = 0;
        public float temperatureC = 15;
        public float elevationM = 0;
        public int turbulenceSeed = 42;
        public EnvironmentConfig Clone() => (EnvironmentConfig)MemberwiseClone();
        public void Validate()
        {
            if (!Enum.IsDefined(typeof(SiteKind), site) || !Enum.IsDefined(typeof(WeatherKind), weather)) throw new ArgumentException(Loc.T("Неверная среда."));
            DroneConfig.Check(windSpeedMs, 0, 30, Loc.T("Ветер")); DroneConfig.Check(gustMs, 0, 15, Loc.T("Порывы"));
            DroneConfig.Check(temperatureC, -30, 50, Loc.T("Температура")); DroneConfig.Check(elevationM, 0, 5000, Loc.T("Высота"));
            DroneConfig.Check(windFromDeg, 0, 360, Loc.T("Направление"));
        }
        /// <summary>
        /// The result depends only on the seed, the time and position.x, so runs with the same
        /// settings repeat exactly.
        /// </summary>
        public Vector3 Wind(double seconds, Vector3 position)
        {
            // The three gust weights add to 1, so the horizontal gust stays within ±gustMs; the
            // seed shifts the phases.
            double phase = turbulenceSeed * .731, gust = gustMs * (.58 * Math.Sin(seconds * 1.73 + phase) + .27 * Math.Sin(seconds * 4.11 + phase * .3) + .15 * Math.Sin(seconds * .51 + position.x * .015));
            double d = windFromDeg * Math.PI / 180, s = windSpeedMs + gust; // Direction wind comes from.
            // The wind blows away from windFromDeg. Example: 270° gives sin = -1, so the wind
            // blows along +x. The vertical part is bounded by ±0.15·gustMs.
            return new Vector3((float)(-Math.Sin(d) * s), (float)(gustMs * .15 * Math.Sin(seconds * 2.19 + phase)), (float)(-Math.Cos(d) * s));
        }
    }
    public struct Estimate
    {
        public double massKg, maxThrustN, thrustWeight, hoverThrottle, hoverCurrentA, enduranceMin, density;
        /// <summary>
        /// One open-circuit voltage is used for every operating point, so the estimate ignores
        /// discharge over the flight.
        /// </summary>
        public static Estimate Calculate(DroneConfig c, EnvironmentConfig e)
        {
            double rho = Powertrain.AirDensity(e.elevationM, e.temperatureC), ocv = Powertrain.OpenCircuitVoltage(.5, c.cells);
            // Pack voltage and current depend on each other: the solver looks for the voltage at
            // which the sagged pack feeds the avionics plus every rotor at this duty, and the
            // motor is then evaluated at that voltage.
            MotorPoint PointAt(double duty, out double packV)
            {
                double v = Powertrain.SolvePackVoltage(ocv, c.packResistanceOhm + c.packPolarizationOhm, volts => Powertrain.AvionicsCurrent(volts) + c.rotorCount * Powertrain.Evaluate(duty, volts, rho, c.motor, c.prop, c.escCurrentA, e.temperatureC, c.thrustCurve).currentA); packV = v; return Powertrain.Evaluate(duty, v, rho, c.motor, c.prop, c.escCurrentA, e.temperatureC, c.thrustCurve);
            }
            var tm = PointAt(1, out double unusedV); double lo = 0, hi = 1;
            // Bisects duty in 0…1 for the point where total thrust, after the coaxial factor,
            // equals the weight. This assumes thrust rises with duty. 28 halvings narrow the range
            // to about 4e-9. If thrust never suffices, the result approaches full throttle.
            for (int i = 0; i < 28; i++) { double m = (lo + hi) / 2; if (PointAt(m, out double unused).thrustN * c.rotorCount * c.CoaxialThrustFactor < c.MassKg * Powertrain.G) lo = m; else hi = m; }
            double h = (lo + hi) / 2, current = PointAt(h, out double packV) .currentA * c.rotorCount + Powertrain.AvionicsCurrent(packV);
            // Endurance uses 80 % of capacity. Example: 1300 mAh at 20 A gives 1.3 × 0.8 / 20 × 60
            // = 3.12 min.
            return new Estimate { massKg = c.MassKg, maxThrustN = tm.thrustN * c.rotorCount * c.CoaxialThrustFactor, thrustWeight = tm.thrustN * c.rotorCount * c.CoaxialThrustFactor / (c.MassKg * Powertrain.G), hoverThrottle = h, hoverCurrentA = current, enduranceMin = c.capacityMah * .001 * .8 / current * 60, density = rho };
        }
    }
    public static class Presets
    {
        /// <summary>
        /// Drones reads this array by index (2 and 3), so the order must be kept.
        /// </summary>
        public static MotorSpec[] Motors() => new[]
        {
            new MotorSpec(),
            new MotorSpec { id="hw2207-2450", name="Hobbywing 2207 Race Pro 2450 KV", kv=2450, resistanceOhm=.04, noLoadCurrentA=1.2, maxCurrentA=50.09, maximumCells=5 },
            // Flight/energy catalog, not thermal-rating: this high-current motor normally needs demanding props and real cooling.
            new MotorSpec { id="hw2807-1300", name="Hobbywing XRotor 2807 1300 KV", kv=1300, massKg=.059, resistanceOhm=.0538, noLoadCurrentA=2, maxCurrentA=56.7, responseS=.055, thermalCapacityJK=35, coolingWK=.8, electricalValuesEstimated=true, source="https://www.hobbywing.com/en/products/-xrotor2807" },
            new MotorSpec { id="hwx6-180", name="Hobbywing X6 180 KV (motor + ESC + prop)", kv=180, massKg=.765, resistanceOhm=.1, noLoadCurrentA=.7, maxCurrentA=80, responseS=.12, thermalCapacityJK=220, coolingWK=3, minimumCells=12, maximumCells=12, electricalValuesEstimated=true, source="https://www.hobbywing.com/en/products/xrotor-x6107" },
            new MotorSpec { id="custom", name="Custom motor", source="", electricalValuesEstimated=true }
        };
        // Published points: Hobbywing X6 + HW2388 prop at 46 V / 25 °C; below 40 % throttle the curve is interpolated from zero.
        public static ThrustCurve X6Curve()
        {
            // Rows are throttle percent, then thrust converted from grams to newtons, then two
            // columns passed to ThrustSample unchanged.
            var c = new ThrustCurve { name = "Hobbywing X6 / 2388 / 46 V / 25 °C", referenceVoltage = 46, referenceDensity = Powertrain.AirDensity(0, 25), minimumMeasuredThrottle = .40, source = "https://www.hobbywing.com/en/uploads/file/20221216/d2b77da910e715d0cf9045a556bc4b94.pdf" };
            double[,] data = {
                {0,0,0,0},{40,2645,6.4,3092},{42,2895,7.2,3233},{44,3175,8.2,3384},{46,3415,9.0,3509},{48,3685,10.0,3644},{50,3975,11.1,3783},
                {52,4225,12.1,3899},{54,4575,13.6,4054},{56,4745,14.3,4127},{58,5160,16.3,4298},{60,5570,18.4,4459},{62,5845,19.8,4562},{64,6110,21.2,4659},
                {66,6435,23.0,4775},{68,6875,25.5,4927},{70,7165,27.1,5025},{72,7595,29.6,5166},{74,8055,32.4,5313},{76,8320,34.0,5396},{78,8815,37.1,5547},
                {80,9170,39.5,5653},{90,10285,48.4,5963},{100,11315,60.4,6198}
            };
            // Example: the 40 % row becomes throttle 0.40 and 2645 × 9.80665 / 1000 ≈ 25.94 N.
            for (int i = 0; i < data.GetLength(0); i++) c.samples.Add(new ThrustSample(data[i, 0] / 100, data[i, 1] * Powertrain.G / 1000, data[i, 2], data[i, 3]));
            return c;
        }
        /// <summary>
        /// Presets are chained clones: hexa inherits the cargo motor, prop, 12 cells and thrust
        /// curve, and octo and cargoX8 build on hexa. Changing an earlier preset therefore changes
        /// the later ones unless they override the field.
        /// </summary>
        public static DroneConfig[] Drones()
        {
            var motors = Motors();
            var scout = new DroneConfig();
            // Edits to ranger.prop touch only the copy, because Clone deep-copies the prop.
            var ranger = scout.Clone(); ranger.name = "FPV Ranger 7 inch"; ranger.motor = motors[2].Clone(); ranger.frameDiameterM = .33f; ranger.frameMassKg = .42f; ranger.batteryMassKg = .52f; ranger.capacityMah = 4000; ranger.escCurrentA = 65;
            ranger.prop.diameterInch = 7; ranger.prop.pitchInch = 3.5; ranger.prop.referencePitchInch = 3.5; ranger.dragAreaM2 = new Vector3(.05f, .1f, .05f);
            var cargo = scout.Clone(); cargo.name = "Cargo Quad / Hobbywing X6"; cargo.motor = motors[3].Clone(); cargo.frameDiameterM = 1.7f; cargo.frameMassKg = 3.4f; cargo.batteryMassKg = 3.2f; cargo.payloadKg = 2; cargo.cells = 12; cargo.capacityMah = 16000; cargo.packResistanceOhm = .018f; cargo.escCurrentA = 80;
            cargo.prop = new PropSpec { diameterInch = 23, pitchInch = 8.8, referencePitchInch = 8.8, blades = 2, referenceBlades = 2, ct = .105, cp = .050 }; cargo.thrustCurve = X6Curve(); cargo.maximumRateDeg = 150; cargo.angleLimitDeg = 30; cargo.dragAreaM2 = new Vector3(.35f, .65f, .4f);
            var hexa = cargo.Clone(); hexa.name = "Hexa Survey / Hobbywing X6"; hexa.rotorCount = 6; hexa.frameDiameterM = 2.1f; hexa.frameMassKg = 4.5f; hexa.batteryMassKg = 4.8f; hexa.payloadKg = 3; hexa.capacityMah = 22000; hexa.packResistanceOhm = .014f;
            var octo = hexa.Clone(); octo.name = "Octo Lab / Hobbywing X6"; octo.rotorCount = 8; octo.frameDiameterM = 2.7f; octo.frameMassKg = 6; octo.batteryMassKg = 6; octo.payloadKg = 5; octo.capacityMah = 30000; octo.maximumRateDeg = 120;
            // Ducted keeps four rotors, and the motor mass and KV are changed on the cloned motor,
            // not on the scout's.
            var cine = scout.Clone(); cine.name = "Cinewhoop 3.5 / Gimbal"; cine.airframe = AirframeKind.Ducted; cine.frameDiameterM = .222f; cine.frameMassKg = .24f; cine.batteryMassKg = .19f; cine.capacityMah = 1100; cine.prop.diameterInch = 3.5; cine.prop.pitchInch = 2.8; cine.prop.referencePitchInch = 2.8; cine.motor.massKg = .024; cine.motor.kv = 2470; cine.angleLimitDeg = 32; cine.maximumRateDeg = 260; cine.dragAreaM2 = new Vector3(.045f, .075f, .045f);
            var cargoX8 = hexa.Clone(); cargoX8.name = "Cargo X8 / Hobbywing X6"; cargoX8.airframe = AirframeKind.CoaxialX8; cargoX8.rotorCount = 8; cargoX8.frameDiameterM = 2.05f; cargoX8.frameMassKg = 5.1f; cargoX8.batteryMassKg = 5.2f; cargoX8.payloadKg = 4; cargoX8.capacityMah = 26000; cargoX8.dragAreaM2 = new Vector3(.48f, .65f, .48f);
            // QuadPlane needs four rotors, which come from the scout clone. The default VtolSpec
            // supplies the wing and pusher, and the wing takes 35 % of the 1.3 kg frame.
            var vtol = scout.Clone(); vtol.name = "VTOL Courier / QuadPlane"; vtol.airframe = AirframeKind.QuadPlane; vtol.frameDiameterM = 1.28f; vtol.frameMassKg = 1.3f; vtol.batteryMassKg = .91f; vtol.payloadKg = .35f; vtol.payloadOffsetM = new Vector3(0, -.08f, 0); vtol.capacityMah = 8000; vtol.motor = new MotorSpec { id = "vtol-lift", name = "CalroNia 3110 / 900 KV", kv = 900, massKg = .079, resistanceOhm = .06, maxCurrentA = 48, noLoadCurrentA = 1.1, responseS = .09, electricalValuesEstimated = true }; vtol.prop = new PropSpec { diameterInch = 10, pitchInch = 4.7, referencePitchInch = 4.7, ct = .107, cp = .052 }; vtol.escCurrentA = 48; vtol.angleLimitDeg = 30; vtol.maximumRateDeg = 190; vtol.dragAreaM2 = new Vector3(.07f, .13f, .012f);
            return new[] { scout, ranger, cargo, hexa, octo, cine, cargoX8, vtol };
        }
    }

    public static class AppPaths
    {
        /// <summary>
        /// The macOS player steps up one more level than the editor and other players.
        /// </summary>
        static string DevelopmentRoot => Path.GetFullPath(Path.Combine(Application.dataPath,
            Application.isEditor || Application.platform != RuntimePlatform.OSXPlayer ? "../.." : "../../.."));
        /// <summary>
        /// Null in the editor or when the bundled folder lacks Scripts/Sitl/run.py, which is how
        /// packaged support files are recognised.
        /// </summary>
        public static string PackagedSupportRoot
        {
            get
            {
                if (Application.isEditor) return null;
                string p = Path.Combine(Application.streamingAssetsPath, "CalroNiaSupport");
                return File.Exists(Path.Combine(p, "Scripts", "Sitl", "run.py")) ? p : null;
            }
        }
        public static string SupportRoot => PackagedSupportRoot ?? DevelopmentRoot;
        public static string Root
        {
            // Packaged builds keep user data under persistentDataPath, development runs beside the
            // project. The folder is created on every access.
            get { string p = Path.Combine(PackagedSupportRoot == null ? DevelopmentRoot : Application.persistentDataPath, "Data"); Directory.CreateDirectory(p); return p; }
        }
        public static string Folder(string name)
        { string p = Path.Combine(Root, name); Directory.CreateDirectory(p); return p; }
        public static void SaveConfig(DroneConfig c, string path)
        { c.Validate(); File.WriteAllText(path, JsonUtility.ToJson(c, true)); }
        /// <summary>
        /// Files over 500 KiB are refused before reading. Validate then both checks and normalises
        /// the loaded config.
        /// </summary>
        public static DroneConfig LoadConfig(string path)
        { if (new FileInfo(path).Length > 500 * 1024) throw new IOException(Loc.T("Слишком большой файл.")); var c = JsonUtility.FromJson<DroneConfig>(File.ReadAllText(path)); if (c == null) throw new IOException(Loc.T("Неверный JSON.")); c.Validate(); return c; }
    }
}
