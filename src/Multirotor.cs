/*
 * Simulates a multirotor, with optional VTOL wing flight, on a Rigidbody, one fixed physics step
 * at a time. Configure applies mass, centre of mass and principal inertia, builds hidden collision
 * primitives and puts the craft on the pad. Begin arms it and releases the body. Each Advance then
 * runs in this order: wind and air density, the angle or rate stabiliser, torque and collective
 * allocation to rotors, lagged motor duties, a pack-voltage solve with polarization, forces,
 * heating, drag, telemetry and a boundary check. When FirmwareDuty is set, an outside driver
 * supplies the duties and must call Advance itself. Collisions and leaving the flight area end the
 * run and raise Impact.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CalroNia
{
    /// <summary>
    /// Needs a Rigidbody on the same GameObject, because Configure reads it through GetComponent
    /// and sets its mass, inertia and solver settings.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class Multirotor : MonoBehaviour
    {
        /// <summary>
        /// Null unless the config is a VTOL airframe, so every VTOL call is guarded with a null
        /// check.
        /// </summary>
        private VtolFlight vtol;
        public PilotCommand Command;
        /// <summary>
        /// When non-null, the craft is driven externally. FixedUpdate stops calling Advance, the
        /// stabiliser and allocator are skipped, and rotor i takes FirmwareDuty[i] as its target,
        /// so the array needs at least rotorCount entries.
        /// </summary>
        internal float[] FirmwareDuty;
        /// <summary>
        /// Per-rotor multiplier on the reaction torque under firmware drive; otherwise even-indexed
        /// rotors use +1 and odd ones −1.
        /// </summary>
        internal int[] FirmwareYawReaction;
        /// <summary>
        /// Under firmware drive, motors receive power only while this is true.
        /// </summary>
        internal bool FirmwareActuatorsEnabled;
        /// <summary>
        /// Rate-loop integral in rad. Its magnitude is clamped to 1.5, and it is zeroed at low
        /// throttle, on rearm and while in wing cruise.
        /// </summary>
        private Vector3 integral;
        private Vector3 previousRate;
        /// <summary>
        /// Low-pass filtered angular acceleration. It is taken on the measured rate rather than the
        /// error, so setpoint steps do not kick the D term.
        /// </summary>
        private Vector3 derivative;
        /// <summary>
        /// Velocities captured on pause and written back on unpause, because the body is kinematic
        /// while paused.
        /// </summary>
        private Vector3 storedVelocity;
        private Vector3 storedAngular;
        private AirframeArt airframeArt;
        /// <summary>
        /// Elapsed time at which the next SampleReady fires; it advances in fixed 0.1 s steps.
        /// </summary>
        private float sampleAt;
        private DroneAudio droneAudio;
        /// <summary>
        /// Full body-frame inertia tensor, used for gyroscopic and PID torques; the Rigidbody only
        /// receives its principal moments and rotation.
        /// </summary>
        private InertiaTensor tensor;
        /// <summary>
        /// Per-rotor thrust at full duty, recomputed each step and passed to the allocator as an
        /// upper bound.
        /// </summary>
        private float[] limits;
        /// <summary>
        /// Per-rotor ratio of reaction torque to thrust, used by the allocator to produce yaw.
        /// </summary>
        private float[] levers;
        private bool[] failed;
        /// <summary>
        /// Aerodynamic factors from the current step. EvaluateRotor reads them, so it is only valid
        /// after the rotor loop has filled them.
        /// </summary>
        private RotorFlow[] rotorFlow;
        private Vector3[] rotorPositions;
        /// <summary>
        /// Polarization voltage of the pack's RC branch, kept in double and advanced once per step.
        /// </summary>
        private double polarizationState;
        public DroneConfig Config { get; private set; }
        public VtolMode VtolMode => vtol?.Mode ?? VtolMode.Hover;
        public bool VtolCruiseRequested => vtol?.CruiseRequested ?? false;
        public float AirspeedMs => (Body.linearVelocity - Wind).magnitude;
        /// <summary>
        /// Airspeed along the nose; tailwind or backward flight reads 0 rather than a negative
        /// value.
        /// </summary>
        public float ForwardAirspeedMs => Mathf.Max(0f, Vector3.Dot(
            Body.linearVelocity - Wind, Body.rotation * Vector3.forward));
        public float WingLiftN => vtol?.WingLiftN ?? 0f;
        public float CruiseMotorRpm => vtol?.PusherRpm ?? 0f;
        public bool ToggleVtol(out string error)
        {
            return SetVtolCruise(!VtolCruiseRequested, out error);
        }

        /// <summary>
        /// Refused for non-VTOL craft, under firmware drive, or when not running, not armed or
        /// paused. Asking for the current state succeeds without touching the wing logic. Only
        /// entering cruise needs 8 m above ground, and the current height is handed over as the
        /// reference.
        /// </summary>
        public bool SetVtolCruise(bool requested, out string error)
        {
            error = "";
            if (vtol == null || FirmwareDuty != null || !Running || !Armed
                || Paused)
            {
                error = Loc.T("Переход VTOL доступен в полёте со встроенным контроллером.");
                return false;
            }
            if (vtol.CruiseRequested == requested) return true;
            if (requested && AltitudeAGL < 8f)
            {
                error = Loc.T("Для перехода VTOL наберите 8 м.");
                return false;
            }
            vtol.SetCruise(requested, Body.position.y);
            return true;
        }
        public EnvironmentConfig Environment { get; set; }
        public Rigidbody Body { get; private set; }
        public RotorTelemetry[] Rotors { get; private set; }
        public bool Running { get; private set; }
        public bool Armed { get; private set; }
        public bool Paused { get; private set; }
        public bool BatteryCutoff { get; private set; }
        public bool AllocationSaturated { get; private set; }
        public Vector3 TorqueResidual { get; private set; }
        public Vector3 RateSetpointRad { get; private set; }
        public float OpenCircuitV { get; private set; }
        public float BatteryPolarizationV { get; private set; }
        /// <summary>Напряжение pack под нагрузкой в момент входа в BatteryCutoff;
        /// null до первого отключения. Отдельно от VoltageV, которое возвращается
        /// к расчётному состоянию удержанного питания.</summary>
        public float? CutoffLoadedVoltageV { get; private set; }
        public bool DescentApproximation { get; private set; }
        /// <summary>Невязка уравнения pack: V + I·R + V_pol − OCV. Диагностика;
        /// не влияет на математику.</summary>
        public float PackEquationResidualV { get; private set; }
        public string LastEvent { get; private set; } = "Готов к полёту";
        public double Elapsed { get; private set; }
        public float UsedMah { get; private set; }
        public float CurrentA { get; private set; }
        public float VoltageV { get; private set; }
        public float EnergyWh { get; private set; }
        public float BatteryTemperatureC { get; private set; }
        /// <summary>
        /// Linear in used charge. For example, 1250 mAh used of 5000 gives 0.75, and using more
        /// than the capacity clamps to 0.
        /// </summary>
        public float Soc => Mathf.Clamp01(1f - UsedMah / Config.capacityMah);
        public float AltitudeAGL
        {
            get
            {
                // Without a WorldBuilder the ground is taken as flat at y = 0.
                float ground = WorldBuilder.Current != null
                    ? WorldBuilder.Current.GroundHeight(Body.position) : 0f;
                // Subtracting Clearance makes a craft resting on its gear read about 0, and the
                // result is never negative.
                return Mathf.Max(0f, Body.position.y - ground - Clearance);
            }
        }
        /// <summary>Нижняя ось collider'ов геометрии относительно центра корпуса.</summary>
        public float Clearance => Mathf.Max(
            0.09f,                      // жёсткие посадочные стойки и ступица
            Config.frameDiameterM * 0.14f, // ротор при максимальном крене
            // Передний крепёж и раструб рамы совпадают с посадочной осью.
            Config.payloadKg > 0f
                ? Config.frameDiameterM * 0.1f - Config.payloadOffsetM.y + 0.025f
                : 0f);
        /// <summary>
        /// Sampled at the body position at the start of each step; drag and the airspeed properties
        /// use it.
        /// </summary>
        public Vector3 Wind { get; private set; }
        /// <summary>
        /// Null until a collision counts as meaningful; Begin and ResetFlight clear it.
        /// </summary>
        public FlightImpact LastImpact { get; private set; }
        /// <summary>
        /// Raised with LastEvent after End has already stopped the run, whether by collision or by
        /// leaving the area.
        /// </summary>
        public Action<string> Impact;
        public Action SampleReady;
        /// <summary>
        /// Invoked before the command is checked, so a handler can still replace Command for this
        /// step.
        /// </summary>
        public Action BeforeStep;
        /// <summary>
        /// Invoked at the end of every completed step, before the boundary check.
        /// </summary>
        public Action SimulationStep;

        public void Configure(DroneConfig config, EnvironmentConfig environment)
        {
            // Validation runs on the caller's config before Clone; the component then works only
            // on the cloned result.
            config.Validate();
            config = config.Clone();
            Config = config;
            Environment = environment.Clone();
            Body = GetComponent<Rigidbody>();
            vtol = config.IsVtol ? new VtolFlight(config) : null;
            Body.mass = config.MassKg;
            // Automatic centre of mass and inertia are switched off so the colliders built below
            // cannot override the configured values.
            Body.automaticCenterOfMass = false;
            Body.automaticInertiaTensor = false;
            tensor = config.Tensor;
            tensor.PrincipalAxes(out Vector3 principal, out Quaternion principalRotation);
            Body.centerOfMass = config.CenterOfMass;
            Body.inertiaTensor = principal;
            Body.inertiaTensorRotation = principalRotation;
            Body.linearDamping = 0f; Body.angularDamping = 0f;
            Body.useGravity = true;
            // At least 30 rad/s, or 1.5 times the rate-limit vector. For example, limits of 600,
            // 600 and 300 deg/s give a magnitude of 900 deg/s, about 15.7 rad/s, times 1.5 is
            // 23.6, so 30 applies.
            Body.maxAngularVelocity = Mathf.Max(30f,
                config.RateLimitsDeg.magnitude * Mathf.Deg2Rad * 1.5f);
            Body.interpolation = RigidbodyInterpolation.Interpolate;
            Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            Body.solverIterations = 12;
            Body.solverVelocityIterations = 4;
            Rotors = new RotorTelemetry[config.rotorCount];
            // Rotor temperatures start at ambient, because the heating model clamps them to no
            // lower than ambient.
            for (int i = 0; i < Rotors.Length; i++) Rotors[i] = new RotorTelemetry
            { temperatureC = Environment.temperatureC };
            limits = new float[config.rotorCount];
            levers = new float[config.rotorCount];
            failed = new bool[config.rotorCount];
            rotorFlow = new RotorFlow[config.rotorCount];
            rotorPositions = new Vector3[config.rotorCount];
            for (int i = 0; i < rotorPositions.Length; i++)
                rotorPositions[i] = config.RotorPosition(i);
            // Builds the colliders, which depend on Clearance and payload, before the mass
            // properties are reapplied below.
            BuildGeometry();
            // Collider restoration может сбросить automatic COM/tensor, поэтому
            // геометрия параметров выполняется после любой перестройки формы.
            Body.centerOfMass = config.CenterOfMass;
            Body.inertiaTensor = principal;
            Body.inertiaTensorRotation = principalRotation;
            // Reuses an existing audio component or adds one, then points it at this craft.
            droneAudio = GetComponent<DroneAudio>();
            if (droneAudio == null) droneAudio = gameObject.AddComponent<DroneAudio>();
            droneAudio.Drone = this;
            ResetFlight();
        }

        /// <summary>
        /// Changes payload mass on the live config, then recomputes mass and inertia. It rebuilds
        /// the colliders because the payload box and Clearance depend on payloadKg, and reassigns
        /// the centre of mass after the rebuild. Flight state and position are left untouched.
        /// </summary>
        internal void SetMissionPayload(float massKg)
        {
            Config.payloadKg = massKg;
            Body.mass = Config.MassKg;
            tensor = Config.Tensor;
            tensor.PrincipalAxes(out Vector3 principal, out Quaternion principalRotation);
            BuildGeometry();
            Body.centerOfMass = Config.CenterOfMass;
            Body.inertiaTensor = principal;
            Body.inertiaTensorRotation = principalRotation;
        }

        public void ResetFlight()
        {
            vtol?.Stop();
            LastImpact = null;
            Running = false; Armed = false; Paused = false;
            BatteryCutoff = false; AllocationSaturated = false;
            TorqueResidual = Vector3.zero;
            // Kinematic until Begin, so the craft sits still on the pad.
            Body.isKinematic = true;
            // The spawn height is Clearance plus 3 cm above y = 0 and does not consult
            // WorldBuilder ground height.
            Vector3 spawn = new Vector3(0, Clearance + 0.03f, 0);
            Body.position = spawn; Body.rotation = Quaternion.identity;
            transform.SetPositionAndRotation(spawn, Quaternion.identity);
            UsedMah = 0; CurrentA = 0; EnergyWh = 0; Elapsed = 0;
            // Voltage starts at the open-circuit value for a full pack (state of charge 1).
            VoltageV = OpenCircuitV = (float)Powertrain.OpenCircuitVoltage(1, Config.cells);
            PackEquationResidualV = 0f;
            BatteryTemperatureC = Environment.temperatureC;
            integral = previousRate = derivative = Vector3.zero;
            sampleAt = 0;
            Command = PilotCommand.Neutral;
            polarizationState = 0d;
            BatteryPolarizationV = 0f; CutoffLoadedVoltageV = null;
            DescentApproximation = false;
            // Clears motor outputs, air telemetry, failure flags and temperatures, so no rotor
            // failure carries over into the next flight.
            foreach (var r in Rotors)
            {
                ClearMotorOutput(r);
                r.axialAirMs = r.transverseAirMs = r.inducedAirMs =
                    r.rotorGroundHeightM = 0f;
                r.descentApproximation = r.failed = false;
                r.temperatureC = Environment.temperatureC;
            }
            LastEvent = "Готов к полёту";
        }

        /// <summary>
        /// Needs throttle at or below 5% and a usable command. Velocities are zeroed as the body
        /// becomes dynamic; battery state is only restored by ResetFlight.
        /// </summary>
        public bool Begin(out string error)
        {
            error = "";
            if (Command.throttle > 0.05f)
            {
                error = Loc.T("Перед запуском опустите газ ниже 5%."); return false;
            }
            if (!Command.IsUsable)
            {
                error = Loc.T("Нет корректного сигнала управления."); return false;
            }
            LastImpact = null;
            Running = true; Armed = true; Paused = false;
            Body.isKinematic = false;
            Body.linearVelocity = Vector3.zero;
            Body.angularVelocity = Vector3.zero;
            LastEvent = "Полёт / запись";
            return true;
        }

        /// <summary>
        /// Freezes the body and zeroes motor outputs and current, but keeps elapsed time, charge
        /// and energy for the session report.
        /// </summary>
        public void End(string reason)
        {
            vtol?.Stop();
            LastEvent = reason;
            Running = false; Armed = false; Paused = false;
            Body.isKinematic = true;
            foreach (var r in Rotors) ClearMotorOutput(r);
            CurrentA = 0;
        }

        /// <summary>
        /// Only disarms. The body stays dynamic and Running stays true, so Advance keeps stepping,
        /// the rotors are cleared and the craft falls.
        /// </summary>
        public void EmergencyCut()
        {
            vtol?.Stop();
            Armed = false; LastEvent = "Аварийное отключение моторов";
        }

        /// <summary>Restores requested motors after stick zero. BatteryCutoff is
        /// deliberately permanent, and RC arming uses a current zero-throttle check.</summary>
        public bool TryRearm(PilotCommand command, out string error)
        {
            error = "";
            // BatteryCutoff is cleared only by ResetFlight, so rearming after a cutoff is always
            // refused.
            if (BatteryCutoff)
            {
                error = Loc.T("АКБ отключена: завершите сессию и замените аккумулятор сбросом.");
                return false;
            }
            if (!command.IsUsable || command.throttle > 0.05f)
            {
                error = Loc.T("Для ARM нужен корректный сигнал и газ ниже 5%.");
                return false;
            }
            if (!Running || Paused)
            {
                error = Loc.T("Снимите паузу перед ARM.");
                return false;
            }
            Armed = true;
            Command = command;
            // Clears any windup stored before the disarm so the rate loop does not kick on rearm.
            integral = Vector3.zero;
            LastEvent = "Полёт / запись";
            return true;
        }

        public void Pause(bool value)
        {
            // Ignored when not running or already in the requested state, so the stored velocities
            // are never overwritten twice.
            if (!Running || Paused == value) return;
            Paused = value;
            if (value)
            {
                storedVelocity = Body.linearVelocity;
                storedAngular = Body.angularVelocity;
                Body.isKinematic = true;
                LastEvent = "Пауза";
            }
            else
            {
                Body.isKinematic = false;
                Body.linearVelocity = storedVelocity;
                Body.angularVelocity = storedAngular;
                LastEvent = Armed ? "Полёт / запись" : "Моторы отключены";
            }
        }

        /// <summary>
        /// Toggles the failure, so calling it twice restores the rotor; out-of-range indices are
        /// ignored and the event text uses a 1-based number.
        /// </summary>
        public void FailRotor(int index)
        {
            if (index < 0 || index >= Rotors.Length) return;
            Rotors[index].failed = !Rotors[index].failed;
            LastEvent = Loc.T("Мотор ") + (index + 1) + (Rotors[index].failed
                ? Loc.T(" отключён") : Loc.T(" восстановлен"));
        }

        /// <summary>Один детерминированный шаг физики.</summary>
        public void Advance(float dt)
        {
            // Silently does nothing when stopped, paused or unconfigured.
            if (!Running || Paused || Config == null) return;
            // A step length outside (0, 0.05] s throws. For example, 0.02 passes and 0.1 throws.
            if (!float.IsFinite(dt) || dt <= 0f || dt > 0.05f)
                throw new ArgumentOutOfRangeException("dt", Loc.T("Шаг физики: 0 < dt ≤ 0.05 с."));
            BeforeStep?.Invoke();
            // An unusable command pauses the flight instead of ending it, so the pilot can resume
            // once the signal is valid.
            if (!Command.IsUsable)
            {
                Pause(true); LastEvent = Loc.T("Пауза: некорректные каналы"); return;
            }
            Elapsed += dt;
            // Charge state is read once and used for the whole step, even though UsedMah only
            // grows at the end of the step.
            float soc = Soc;
            float ocv = (float)Powertrain.OpenCircuitVoltage(soc, Config.cells);
            OpenCircuitV = ocv;
            float rho = (float)Powertrain.AirDensity(Environment.elevationM,
                Environment.temperatureC, Body.worldCenterOfMass.y);
            Quaternion rot = Body.rotation;
            Vector3 position = Body.position;
            Quaternion inv = Quaternion.Inverse(rot);
            Wind = Environment.Wind(Elapsed, position);
            bool firmwareDrive = FirmwareDuty != null;
            // Wing flight is stopped whenever the craft is disarmed, cut off, empty or under
            // firmware drive.
            if (vtol != null && (!Armed || BatteryCutoff || soc <= 0f || firmwareDrive)) vtol.Stop();
            vtol?.Prepare(Body, Wind, Command, rho, dt);
            bool vtolAssist = vtol?.Assisted == true && !firmwareDrive;
            // In wing cruise the lift rotors are cleared and the wing logic applies attitude
            // torque instead.
            bool airplaneFrame = this.VtolMode == VtolMode.Cruise;
            Vector3 localOmega = inv * Body.angularVelocity;
            // Gyroscopic term ω×(Iω) in the body frame. It is applied as an opposing torque, and
            // the rate controller adds it back into desiredTorque so the allocated torque cancels
            // it.
            Vector3 gyro = Vector3.Cross(localOmega, tensor.Multiply(localOmega));
            if (airplaneFrame)
            {
                Vector3 inertia = Body.inertiaTensor;
                // The smallest principal moment is passed to the wing attitude logic.
                float principalInertia = Mathf.Min(
                    inertia.x, inertia.y, inertia.z);
                Body.AddTorque(rot * vtol.AirplaneTorque(rot, localOmega,
                    Command, rho, principalInertia, dt), ForceMode.Force);
                // Resetting the PID state, and setting previousRate to the current rate, lets the
                // hover loop restart without a derivative spike when cruise ends.
                integral = derivative = Vector3.zero;
                previousRate = localOmega;
            }
            Body.AddTorque(rot * -gyro, ForceMode.Force);
            Vector3 rateError = Vector3.zero;
            Vector3 desiredTorque = Vector3.zero;
            // Kept so the anti-windup step can roll back individual axes after allocation.
            Vector3 integralBeforeUpdate = integral;
            if (!firmwareDrive && !airplaneFrame)
            {
                Vector3 rateLimit = Config.RateLimitsDeg * Mathf.Deg2Rad;
                Vector3 desired;
                if (Config.mode == ControlMode.Angle || vtolAssist)
                {
                    float yaw = rot.eulerAngles.y;
                    // Target tilt comes from the sticks at the current yaw. For example, an angle
                    // limit of 30° with pitch 0.5 asks for 15° pitch.
                    Quaternion targetRot = vtolAssist
                        ? vtol.Attitude(yaw)
                        : Quaternion.Euler(
                            Command.pitch * Config.angleLimitDeg, yaw,
                            -Command.roll * Config.angleLimitDeg);
                    // Attitude error in the body frame. Negating all four components picks the
                    // equivalent quaternion with w ≥ 0, which is the shorter rotation.
                    Quaternion errorRot = inv * targetRot;
                    if (errorRot.w < 0f)
                    {
                        errorRot.x = -errorRot.x; errorRot.y = -errorRot.y;
                        errorRot.z = -errorRot.z; errorRot.w = -errorRot.w;
                    }
                    errorRot.ToAngleAxis(out float angleDeg, out Vector3 axis);
                    // A non-finite axis for a near-zero error is replaced by zero, which gives a
                    // zero rate demand.
                    if (!float.IsFinite(axis.x)) axis = Vector3.zero;
                    // Rate demand is the error axis times the angle in radians times angleP;
                    // DeltaAngle maps, for example, 350° to −10°.
                    desired = axis * (Mathf.Deg2Rad *
                        Mathf.DeltaAngle(0f, angleDeg) * Config.angleP);
                    // Yaw is always rate-commanded, even in angle mode.
                    desired.y = vtolAssist
                        ? vtol.YawRate : Command.yaw * rateLimit.y;
                    // Each axis is clamped to its rate limit, so a large tilt error cannot demand
                    // more than acro mode could.
                    for (int i = 0; i < 3; i++) desired[i] =
                        Mathf.Clamp(desired[i], -rateLimit[i], rateLimit[i]);
                }
                else
                {
                    // Агрессивная ось multiwii: pitch вперёд, roll вправо, yaw вправо.
                    desired = Vector3.Scale(new Vector3(
                        Command.pitch, Command.yaw, -Command.roll), rateLimit);
                }
                RateSetpointRad = desired;
                rateError = desired - localOmega;
                // Clamping the magnitude as a vector keeps the direction of the integral when it
                // saturates.
                integral = Vector3.ClampMagnitude(
                    integral + rateError * dt, 1.5f);
                // Filter weight 1−e^(−35·dt). For example, at dt = 0.02 this is about 0.50 of the
                // new sample per step.
                derivative = Vector3.Lerp(derivative,
                    (localOmega - previousRate) / dt,
                    1f - Mathf.Exp(-dt * 35f));
                previousRate = localOmega;
                // Below 8% throttle the integral is held at zero, so windup on the ground cannot
                // tip the craft at takeoff.
                if (!vtolAssist && Command.throttle < 0.08f) integral = Vector3.zero;
                Vector3 pid = rateError * Config.rateP + integral * Config.rateI
                            - derivative * Config.rateD;
                // PID output is in rad/s², so multiplying by the inertia tensor turns it into
                // torque before the gyroscopic term is added.
                desiredTorque = tensor.Multiply(pid) + gyro;
            }
            else RateSetpointRad = Vector3.zero;

            // Under VTOL assist the throttle is fixed at 0.55 regardless of the stick.
            float throttle = Armed && !BatteryCutoff && soc > 0f
                ? (vtolAssist ? 0.55f : Command.throttle) : 0f;
            bool motorsPowered = Armed && !BatteryCutoff && soc > 0f &&
                (!firmwareDrive || FirmwareActuatorsEnabled);
            bool liftPowered = motorsPowered && !airplaneFrame;
            Vector3 up = rot * Vector3.up;
            // Pre-step copies let every rotor compute its airflow from the same body state, before
            // any force is added in this step.
            Vector3 centerBefore = Body.worldCenterOfMass;
            Vector3 linearBefore = Body.linearVelocity;
            Vector3 angularBefore = Body.angularVelocity;
            DescentApproximation = false;
            // Accumulates the thrust, in newtons, of every rotor at the stick throttle; it later
            // becomes the lift collective.
            double desiredThrust = 0d;
            for (int i = 0; i < Rotors.Length; i++)
            {
                var r = Rotors[i];
                Vector3 rotorPoint = position + rot * rotorPositions[i];
                // Local air velocity at the rotor is body velocity plus ω×r minus the wind at that
                // rotor. It is split into an axial part along body up and the transverse
                // remainder.
                Vector3 rotorAir = linearBefore + Vector3.Cross(
                    angularBefore, rotorPoint - centerBefore)
                    - Environment.Wind(Elapsed, rotorPoint);
                r.axialAirMs = Vector3.Dot(rotorAir, up);
                Vector3 transverse = rotorAir - up * r.axialAirMs;
                r.transverseAirMs = transverse.magnitude;
                r.rotorGroundHeightM = Mathf.Max(0f, rotorPoint.y -
                    (WorldBuilder.Current?.GroundHeight(rotorPoint) ?? 0f));
                if (airplaneFrame)
                {
                    // VTOL-лапы не вращаются в режиме самолёта.
                    ClearMotorOutput(r);
                    continue;
                }
                // Flow is evaluated at the larger of the lagged duty and half the commanded or
                // firmware duty.
                MotorPoint baseFlow = Powertrain.Evaluate(Math.Max(
                    r.duty, (firmwareDrive ? FirmwareDuty[i] : throttle) * 0.5),
                    VoltageV, rho, Config.motor, Config.prop,
                    Config.escCurrentA, r.temperatureC, Config.thrustCurve);
                RotorFlow flow = RotorAerodynamics.Evaluate(baseFlow,
                    Config.prop, rho, r.axialAirMs, r.transverseAirMs,
                    r.rotorGroundHeightM, up.y);
                rotorFlow[i] = flow;
                // Induced flow and the descent flag are reported only for powered, working rotors.
                r.inducedAirMs = motorsPowered && !r.failed
                    ? (float)flow.InducedMs : 0f;
                r.descentApproximation = motorsPowered && !r.failed
                    && flow.DescentApproximation;
                DescentApproximation |= r.descentApproximation;
                failed[i] = r.failed;
                if (!firmwareDrive)
                {
                    // Thrust at the stick throttle and at full duty. Full thrust bounds the
                    // allocator and also sets the lever when the throttle point gives almost no
                    // thrust, with 0.01 as a last fallback.
                    MotorPoint motor = EvaluateRotor(
                        i, throttle, VoltageV, rho);
                    MotorPoint full = EvaluateRotor(
                        i, 1.0, VoltageV, rho);
                    desiredThrust += motor.thrustN;
                    limits[i] = (float)full.thrustN;
                    if (motor.thrustN < 1e-4) motor = full;
                    levers[i] = motor.thrustN > 1e-4
                        ? (float)(motor.torqueNm / motor.thrustN) : 0.01f;
                }
            }

            AllocationResult allocation = null;
            AllocationSaturated = false; TorqueResidual = Vector3.zero;
            if (!firmwareDrive && !airplaneFrame)
            {
                // Torque from wing control surfaces is applied directly and removed from what the
                // rotors must produce.
                Vector3 surfaceTorque = vtolAssist
                    ? vtol.SurfaceTorque(desiredTorque)
                    : Vector3.zero;
                Body.AddTorque(rot * surfaceTorque, ForceMode.Force);
                float liftCollective = (float)desiredThrust;
                if (vtolAssist) liftCollective = vtol.LiftCollective;
                else if (vtol != null) liftCollective = Mathf.Lerp(
                    liftCollective, vtol.LiftCollective,
                    vtol.HoverHandoffWeight);
                allocation = RotorAllocator.Allocate(Config, failed,
                    liftCollective,
                    desiredTorque - surfaceTorque, levers, limits);
                AllocationSaturated = allocation.saturated;
                // Residual is the torque the allocator could not deliver, for example because of
                // saturation or failed rotors.
                TorqueResidual = desiredTorque - surfaceTorque
                    - allocation.achievedTorque;
                // При насыщении I не накапливается по осям, где остаток
                // момента совпадает по знаку с ошибкой скорости.
                for (int axis = 0; axis < 3; axis++)
                {
                    float error = rateError[axis];
                    // For example, a rate error of +0.2 with a residual of +0.05 gives a product
                    // of 0.01, above the threshold, so that axis keeps its previous integral.
                    if (error * TorqueResidual[axis] > 1e-7f)
                        integral[axis] = integralBeforeUpdate[axis];
                }
                if (!motorsPowered || throttle < 0.08f) integral = Vector3.zero;
            }

            // First-order motor lag. For example, responseS 0.05 and dt 0.02 give 1−e^(−0.4),
            // about 0.33 of the gap closed per step.
            float fraction = 1f - Mathf.Exp(-dt / (float)Config.motor.responseS);
            for (int i = 0; i < Rotors.Length; i++)
            {
                var r = Rotors[i];
                // Unpowered or failed rotors drop to zero at once, with no spin-down lag.
                if (!liftPowered || r.failed) { ClearMotorOutput(r); continue; }
                double target = 0d;
                if (firmwareDrive) target = FirmwareDuty[i];
                else if (throttle > 0.015f
                         || (vtol?.HoverHandoffWeight ?? 0f) > 0f)
                {
                    if (allocation.forces[i] > 0)
                    {
                        // Bisection on duty for the allocated thrust. Sixteen halvings give a
                        // resolution of about 1.5e-5, assuming thrust rises with duty, and a force
                        // above full thrust converges to about 1.
                        double lo = 0, hi = 1;
                        for (int iter = 0; iter < 16; iter++)
                        {
                            double mid = (lo + hi) * 0.5;
                            if (EvaluateRotor(i, mid, VoltageV, rho)
                                .thrustN < allocation.forces[i]) lo = mid;
                            else hi = mid;
                        }
                        target = (lo + hi) * 0.5;
                    }
                }
                r.duty = Mathf.Lerp(r.duty, (float)target, fraction);
            }

            // Pack current as a function of terminal voltage: avionics plus every rotor at its
            // lagged duty, plus the pusher. The solver searches for the voltage consistent with
            // it. The closure captures the power flags, so clearing them below changes its result.
            Func<double, double> packCurrent = voltage =>
            {
                if (soc <= 0f) return 0d;
                double predicted = Powertrain.AvionicsCurrent(voltage);
                if (motorsPowered)
                {
                    if (liftPowered)
                    {
                        for (int i = 0; i < Rotors.Length; i++)
                            predicted += EvaluateRotor(i, Rotors[i].duty,
                                voltage, rho).currentA;
                    }
                    if (vtol?.UsesPusher == true)
                        predicted += vtol.Pusher(voltage, rho,
                            Environment.temperatureC).currentA;
                }
                return predicted;
            };
            double relaxation = Math.Exp(-dt / Config.packRelaxationS);
            // Over one step the polarization branch adds R_pol·(1−e^(−dt/τ)) of resistance, while
            // the held polarization decays toward the open-circuit voltage, floored at 0.
            double packResistance = Config.packResistanceOhm
                + Config.packPolarizationOhm * (1d - relaxation);
            double relaxedOpen = Math.Max(0d, ocv - polarizationState * relaxation);
            VoltageV = (float)Powertrain.SolvePackVoltage(relaxedOpen,
                packResistance, packCurrent);
            // Cutoff when empty or when the loaded voltage falls below 2.85 V per cell. For
            // example, six cells at 17.0 V give 2.83 V and trip it.
            if (!BatteryCutoff && (soc <= 0f || VoltageV / Config.cells < 2.85f))
            {
                CutoffLoadedVoltageV = VoltageV;
                BatteryCutoff = true; Armed = false; vtol?.Stop();
                motorsPowered = liftPowered = false;
                LastEvent = Loc.T("Отключение: разряд / просадка АКБ");
                // Re-solved with the power flags cleared, so the reported voltage reflects only
                // the avionics load.
                VoltageV = (float)Powertrain.SolvePackVoltage(relaxedOpen,
                    packResistance, packCurrent);
                foreach (var r in Rotors) ClearMotorOutput(r);
                DescentApproximation = false;
            }

            // Total current starts with avionics and gains each rotor and the pusher below.
            float totalCurrent = soc > 0f
                ? (float)Powertrain.AvionicsCurrent(VoltageV) : 0f;
            for (int i = 0; i < Rotors.Length; i++)
            {
                var r = Rotors[i];
                MotorPoint motor = liftPowered ? EvaluateRotor(
                    i, r.duty, VoltageV, rho) : new MotorPoint();
                r.thrustN = (float)motor.thrustN;
                r.currentA = (float)motor.currentA;
                r.rpm = (float)motor.rpm;
                r.torqueNm = (float)motor.torqueNm;
                // Thrust acts along body up at the rotor position, which produces the roll and
                // pitch torques.
                Body.AddForceAtPosition(up * r.thrustN,
                    Body.position + rot * rotorPositions[i],
                    ForceMode.Force);
                // Последовательность осей и лап остаётся прежней; CW/CCW задаётся
                // регистром firmware mixer.
                int yawReaction = firmwareDrive ? FirmwareYawReaction[i]
                                  : (i % 2 == 0 ? 1 : -1);
                Body.AddTorque(up * (yawReaction * r.torqueNm),
                    ForceMode.Force);
                // Airspeed magnitude at the rotor, which raises cooling by 8% per m/s; for
                // example, 10 m/s gives 1.8 times.
                float rotorAirspeed = Mathf.Sqrt(
                    r.axialAirMs * r.axialAirMs +
                    r.transverseAirMs * r.transverseAirMs);
                float cooling = (float)Config.motor.coolingWK * (1f + 0.08f * rotorAirspeed)
                    * (r.temperatureC - Environment.temperatureC);
                // Explicit Euler step of loss heat minus cooling over thermal capacity, clamped
                // between ambient and 400 °C.
                r.temperatureC = Mathf.Clamp(r.temperatureC +
                    dt * ((float)motor.lossW - cooling)
                    / (float)Config.motor.thermalCapacityJK,
                    Environment.temperatureC, 400f);
                totalCurrent += r.currentA;
            }
            if (motorsPowered && vtol?.UsesPusher == true)
                totalCurrent += vtol.ApplyPusher(Body, VoltageV, rho,
                    Environment.temperatureC);
            CurrentA = totalCurrent;
            // Advanced with this step's final current, after the voltage has been solved, so it
            // affects the next step.
            polarizationState = Powertrain.AdvancePolarization(polarizationState,
                totalCurrent, Config.packPolarizationOhm,
                Config.packRelaxationS, dt);
            BatteryPolarizationV = (float)polarizationState;
            PackEquationResidualV = VoltageV + CurrentA * Config.packResistanceOhm
                + BatteryPolarizationV - ocv;
            // Amps times seconds divided by 3.6 gives mAh. For example, 20 A for 0.02 s adds about
            // 0.11 mAh.
            UsedMah += totalCurrent * dt / 3.6f;
            EnergyWh += VoltageV * totalCurrent * dt / 3600f;
            float polarizationHeat = Config.packPolarizationOhm > 0f
                ? BatteryPolarizationV * BatteryPolarizationV / Config.packPolarizationOhm
                : 0f;
            // Joule and polarization heat minus 5 W/K per kg of battery times the rise over
            // ambient, divided by 900 J/K per kg. For example, 30 A through 0.02 Ω in a 1 kg pack
            // warms it by 0.02 K/s.
            BatteryTemperatureC += dt * (
                totalCurrent * totalCurrent * Config.packResistanceOhm +
                polarizationHeat -
                Config.batteryMassKg * 5f * (BatteryTemperatureC - Environment.temperatureC)) /
                (Config.batteryMassKg * 900f);

            // Quadratic drag per body axis against the air-relative velocity; v·|v| keeps the
            // force opposing motion on each axis.
            Vector3 airVelocity = inv * (Body.linearVelocity - Wind);
            Vector3 area = Config.dragAreaM2;
            Vector3 drag = new Vector3(
                -0.5f * rho * area.x * airVelocity.x * Mathf.Abs(airVelocity.x),
                -0.5f * rho * area.y * airVelocity.y * Mathf.Abs(airVelocity.y),
                -0.5f * rho * area.z * airVelocity.z * Mathf.Abs(airVelocity.z));
            Body.AddForce(rot * drag, ForceMode.Force);

            // Because sampleAt advances by a fixed 0.1 s, samples average 10 Hz even when dt does
            // not divide evenly into 0.1.
            if (Elapsed >= sampleAt) { sampleAt += 0.1f; SampleReady?.Invoke(); }
            SimulationStep?.Invoke();
            // The bounds use the position from the start of the step: below −50 m, above 1000 m,
            // or beyond 950 m in x or z.
            if (position.y < -50f || Mathf.Abs(position.x) > 950 ||
                Mathf.Abs(position.z) > 950 || position.y > 1000f)
            { End(Loc.T("Граница полигона")); Impact?.Invoke(LastEvent); }
        }

        /// <summary>
        /// Reads rotorFlow from the current step and scales thrust by the coaxial factor as well as
        /// the flow factor.
        /// </summary>
        private MotorPoint EvaluateRotor(int index, double duty, double voltage,
            double density)
        {
            RotorFlow flow = rotorFlow[index];
            return Powertrain.Evaluate(duty, voltage, density, Config.motor,
                Config.prop, Config.escCurrentA, Rotors[index].temperatureC,
                Config.thrustCurve, flow.ThrustFactor *
                    Config.CoaxialThrustFactor, flow.TorqueFactor);
        }

        /// <summary>
        /// Temperature and air telemetry are kept, so a stopped rotor still cools and reports its
        /// airflow.
        /// </summary>
        private static void ClearMotorOutput(RotorTelemetry rotor)
        {
            rotor.duty = rotor.thrustN = rotor.rpm = rotor.currentA =
                rotor.torqueNm = rotor.inducedAirMs = 0f;
            rotor.descentApproximation = false;
        }

        private void FixedUpdate()
        {
            // Under firmware drive the step is left to whoever sets FirmwareDuty.
            if (FirmwareDuty == null) Advance(Time.fixedDeltaTime);
        }

        private void Update()
        {
            // Runs every rendered frame, purely for visuals, independent of the physics step.
            airframeArt?.Update(Rotors, CruiseMotorRpm, Time.deltaTime, Paused,
                vtol?.VisualControls ?? Vector3.zero);
        }

        private void OnDestroy()
        {
            airframeArt?.Dispose();
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (!Running || Paused) return;
            Vector3 relative = collision.relativeVelocity;
            float speed = relative.magnitude;
            // Counts as meaningful above 3.5 m/s, or above 0.8 m/s when the craft is tipped past
            // about 66°. For example, an upright touchdown at 2 m/s is ignored.
            bool meaningful = speed > 3.5f || (Vector3.Dot(Body.rotation * Vector3.up,
                Vector3.up) < 0.4f && speed > 0.8f);
            if (!meaningful) return;
            LastImpact = new FlightImpact
            {
                timeS = Elapsed, relativeVelocityMs = relative,
                speedMs = speed, vtolMode = VtolMode
            };
            // Keeps the contact with the largest speed along its normal.
            for (int i = 0; i < collision.contactCount; i++)
            {
                ContactPoint contact = collision.GetContact(i);
                float normalSpeed = Mathf.Abs(Vector3.Dot(
                    relative, contact.normal));
                if (LastImpact.hasContact && normalSpeed <=
                    LastImpact.normalSpeedMs) continue;
                LastImpact.hasContact = true;
                LastImpact.contactPointM = contact.point;
                LastImpact.contactNormal = contact.normal;
                LastImpact.normalSpeedMs = normalSpeed;
                LastImpact.colliderName = contact.otherCollider == null
                    ? "" : contact.otherCollider.name;
            }
            End(Loc.T("Столкновение: ") + speed.ToString("F1") + Loc.T(" м/с"));
            Impact?.Invoke(LastEvent);
        }

        /// <summary>
        /// Removes old children and colliders before rebuilding them from the config.
        /// </summary>
        private void BuildGeometry()
        {
            airframeArt?.Dispose();
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i).gameObject;
                // Old objects are disabled first because Destroy takes effect only at the end of
                // the frame, and until then they would still collide.
                child.SetActive(false);
                Destroy(child);
            }
            foreach (var collider in GetComponents<Collider>())
            {
                collider.enabled = false; Destroy(collider);
            }
            float radius = Config.frameDiameterM * 0.5f;
            var body = gameObject.AddComponent<BoxCollider>();
            body.size = new Vector3(radius * 0.55f, radius * 0.25f, radius * 0.8f);
            if (Config.IsVtol)
            {
                // Chord is wing area over span. For example, 0.5 m² over a 2 m span gives a 0.25 m
                // deep box.
                float chord = Config.vtol.wingAreaM2 / Config.vtol.spanM;
                CollisionPrimitive("Wing collision", PrimitiveType.Cube,
                    DroneConfig.WingCenterM, new Vector3(Config.vtol.spanM, 0.06f, chord));
            }
            if (Config.payloadKg > 0f)
                CollisionPrimitive("Payload collision", PrimitiveType.Cube,
                    Config.payloadOffsetM, Vector3.one * radius * 0.4f);
            float prop = (float)Config.prop.diameterInch * 0.0254f;
            for (int i = 0; i < Config.rotorCount; i++)
            {
                Vector3 p = Config.RotorPosition(i);
                var arm = CollisionPrimitive("Arm collision", PrimitiveType.Cube,
                    p * 0.5f, new Vector3(radius * 0.07f, radius * 0.065f, radius));
                arm.localRotation = Quaternion.LookRotation(p, Vector3.up);
                CollisionPrimitive("Motor collision", PrimitiveType.Cylinder,
                    p + Vector3.up * radius * 0.07f,
                    new Vector3(prop * 0.24f, radius * 0.09f, prop * 0.24f));
                // Coaxial airframes get legs only for even-indexed rotors; each leg reaches
                // Clearance below the body.
                if (!Config.IsCoaxial || i % 2 == 0)
                {
                    p.y = 0f;
                    CollisionPrimitive("Leg collision", PrimitiveType.Cube,
                        p * 0.7f - Vector3.up * Clearance * 0.5f,
                        new Vector3(radius * 0.035f, Clearance,
                        radius * 0.035f));
                }
            }
            airframeArt = new AirframeArt(transform, Config, Clearance);
        }

        /// <summary>
        /// Makes a primitive child whose collider joins the parent Rigidbody's compound shape; its
        /// mesh is hidden, so only the collider matters.
        /// </summary>
        private Transform CollisionPrimitive(string name, PrimitiveType type,
            Vector3 position, Vector3 scale)
        {
            var body = GameObject.CreatePrimitive(type); body.name = name;
            body.transform.SetParent(transform, false);
            body.transform.localPosition = position; body.transform.localScale = scale;
            body.GetComponent<MeshRenderer>().enabled = false;
            return body.transform;
        }

    }
}
