/*
 * Models a VTOL aircraft moving between hover, transition to wing-borne cruise, and
 * back-transition. Prepare runs once per physics step: it computes airspeed, angle of attack and
 * sideslip, applies wing lift and drag, advances the mode machine, smooths pusher duty and, during
 * transitions, sets attitude targets and the rotor LiftCollective. Attitude, YawRate,
 * SurfaceTorque, AirplaneTorque and Pusher read state Prepare stored (dynamic pressure area,
 * alpha, sideslip, surface authority, duty), so Prepare must come first in each step. SetCruise
 * starts a transition and Stop returns everything to hover.
 */
using UnityEngine;

namespace CalroNia
{
    /// <summary>VTOL transition and aircraft modes; all controls remain in SI units.</summary>
    sealed class VtolFlight
    {
        /// <summary>
        /// Transition conditions must hold this long before Cruise; the same constant is reused
        /// below as a lower bound and a gain.
        /// </summary>
        const float TransitionReadySeconds = .65f;
        const float HoverHandoffSeconds = 1.2f;

        readonly DroneConfig config;
        readonly VtolSpec wing;
        float altitudeTarget, readySeconds, surfaceAuthority, pusherDuty;
        float dynamicArea, pitch, roll, yawRate, alpha, sideslip, hoverHandoff;
        Vector3 wingForce;

        public VtolMode Mode { get; private set; }
        public bool CruiseRequested { get; private set; }
        public float ForwardAirspeed { get; private set; }
        public float WingLiftN => wingForce.y;
        public float PusherRpm { get; private set; }
        public Vector3 VisualControls { get; private set; }
        public float LiftCollective { get; private set; }
        public float HoverHandoffWeight
        {
            // Just after landing in hover the weight is 1 and it eases to 0 over 1.2 s; with 0.6 s
            // left it is 0.5.
            get { return Mathf.SmoothStep(0f, 1f, hoverHandoff / HoverHandoffSeconds); }
        }
        public bool Assisted { get { return Mode == VtolMode.Transition || Mode == VtolMode.BackTransition; } }
        public bool UsesPusher { get { return Mode != VtolMode.Hover; } }

        public VtolFlight(DroneConfig config)
        {
            this.config = config;
            wing = config.vtol;
        }

        public void SetCruise(bool requested, float altitude)
        {
            // Repeating the current request is ignored, so a held switch does not restart the
            // transition or its altitude target.
            if (CruiseRequested == requested) return;
            CruiseRequested = requested;
            Mode = requested ? VtolMode.Transition : VtolMode.BackTransition;
            altitudeTarget = altitude;
            readySeconds = hoverHandoff = 0f;
        }

        public void Stop()
        {
            CruiseRequested = false;
            VisualControls = wingForce = Vector3.zero;
            ForwardAirspeed = PusherRpm = pusherDuty = readySeconds = hoverHandoff = 0f;
            LiftCollective = 0f;
            Mode = VtolMode.Hover;
        }

        public void Prepare(Rigidbody body, Vector3 wind, PilotCommand command, float rho, float dt)
        {
            var attitude = body.rotation;
            // Air-relative velocity in body axes; only forward motion counts as airspeed, and
            // lateral flow is left out of the wing's flow direction.
            var local = Quaternion.Inverse(attitude) * (body.linearVelocity - wind);
            ForwardAirspeed = Mathf.Max(0, local.z);
            var aircraftVelocity = new Vector3(0, local.y, ForwardAirspeed);
            // Max(1, ...) keeps the angles finite near standstill; air from below (negative
            // local.y) gives positive alpha, e.g. -1 m/s at 20 m/s gives about 0.05 rad.
            alpha = -Mathf.Atan2(local.y, Mathf.Max(1, ForwardAirspeed));
            sideslip = Mathf.Atan2(local.x, Mathf.Max(1, ForwardAirspeed));
            var limit = wing.stallAngleDeg * Mathf.Deg2Rad;
            // Lift is linear in alpha up to the stall limit and then fades to 20% over the next
            // 0.35 rad.
            float coefficient = wing.zeroLiftOffset + wing.liftSlope * Mathf.Clamp(alpha, -limit, limit);
            float stall = Mathf.InverseLerp(limit, limit + .35f, Mathf.Abs(alpha));
            coefficient *= Mathf.Lerp(1f, .2f, stall);
            float aspect = wing.spanM * wing.spanM / wing.wingAreaM2;
            // Induced drag falls with aspect ratio; stall adds up to 0.4 more.
            float drag = wing.parasiticDrag + coefficient * coefficient / (2.4504423f * aspect) + .4f * stall;
            if (Mode == VtolMode.BackTransition) drag += .18f;
            dynamicArea = .5f * rho * ForwardAirspeed * ForwardAirspeed * wing.wingAreaM2;
            surfaceAuthority = Mathf.Lerp(1f, .35f, stall);
            var flowDirection = aircraftVelocity.normalized;
            // Lift is perpendicular to the flow in the symmetry plane: flow (0,0,1) crossed with
            // right (1,0,0) gives up (0,1,0).
            var liftDirection = Vector3.Cross(flowDirection, Vector3.right);
            wingForce = attitude * (dynamicArea * (coefficient * liftDirection - drag * flowDirection));
            body.AddForce(wingForce);

            // Transition hands rotor lift to the wing without vertical acceleration spikes.
            float weight = config.MassKg * 9.80665f;
            if (Mode == VtolMode.Transition)
            {
                // Needs 98% of cruise speed, wing lift of at least 85% of weight, under 1 m/s
                // vertical speed, alpha inside 85% of the stall limit and a tilt under about 32°;
                // any miss resets the timer.
                bool ready = ForwardAirspeed >= .98f * wing.cruiseSpeedMs
                    && WingLiftN >= .85f * weight
                    && Mathf.Abs(body.linearVelocity.y) < 1f
                    && Mathf.Abs(alpha) < .85f * limit
                    && Vector3.Dot(attitude * Vector3.up, Vector3.up) > .85f;
                readySeconds = ready ? readySeconds + dt : 0f;
                if (readySeconds >= TransitionReadySeconds) Mode = VtolMode.Cruise;
            }
            float targetDuty = 0f;
            if (Mode == VtolMode.Cruise) targetDuty = command.throttle;
            else if (Mode == VtolMode.Transition)
            {
                // Pusher power fades in only while vertical speed is under 6 m/s and is full below
                // 2 m/s, giving 56–100% duty depending on throttle.
                float gate = Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(6f, 2f, Mathf.Abs(body.linearVelocity.y)));
                targetDuty = (.56f + .44f * command.throttle) * gate;
            }
            // First-order lag: one response time of elapsed step covers about 63% of the gap.
            pusherDuty = Mathf.Lerp(pusherDuty, targetDuty,
                1f - Mathf.Exp(-dt / (float)wing.pusherMotor.responseS));
            // Snapping to zero is needed because back-transition ends only when duty is exactly
            // zero.
            if (targetDuty == 0f && pusherDuty < .01f) pusherDuty = 0f;
            var motion = body.linearVelocity;
            var horizontalMotion = Vector3.ProjectOnPlane(motion, Vector3.up);
            // Back-transition ends once horizontal speed is under 3 m/s, vertical under 2 m/s and
            // the pusher off, starting the hover handoff countdown.
            if (Mode == VtolMode.BackTransition
                && horizontalMotion.magnitude < 3f
                && Mathf.Abs(motion.y) < 2f
                && pusherDuty == 0f)
            {
                Mode = VtolMode.Hover;
                hoverHandoff = HoverHandoffSeconds;
            }
            else
            {
                hoverHandoff = Mathf.Max(0f, hoverHandoff - dt);
            }
            if (Mode != VtolMode.Cruise) VisualControls = Vector3.zero;
            if (!UsesPusher) PusherRpm = 0f;
            if (!Assisted) return;

            // Closed-loop airplane guidance keeps the elevator near its aerodynamic trim.
            float wingWeight = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(wing.cruiseSpeedMs * .5f, wing.cruiseSpeedMs, ForwardAirspeed));
            // Pitch stick moves the altitude target 3 m per second per full deflection, stick
            // forward lowering it.
            altitudeTarget += -command.pitch * 3f * dt;
            float climb = body.linearVelocity.y;
            // Climb demand from altitude error and damping: 2 m below target while level gives 2.6
            // m/s, limited to ±4.5.
            float climbRate = Mathf.Clamp((altitudeTarget - body.position.y) * 1.3f - climb * 1.9f, -4.5f, 4.5f);
            float requiredLift = weight + climbRate * config.MassKg;
            // Dynamic area is floored at 5 so low airspeed does not demand an enormous lift
            // coefficient; the lift line is then inverted for alpha.
            float requiredCl = requiredLift / Mathf.Max(5, dynamicArea);
            float requiredAlpha = (requiredCl - wing.zeroLiftOffset) / wing.liftSlope;
            float flightPathAngle = Mathf.Atan2(climb, Mathf.Max(4, ForwardAirspeed));
            float cruiseAlpha = Mathf.Clamp(requiredAlpha + flightPathAngle, -.16f, .22f);
            if (Mode == VtolMode.BackTransition)
            {
                var aircraftMotion = Quaternion.Inverse(Quaternion.Euler(0, attitude.eulerAngles.y, 0)) * horizontalMotion;
                // Airspeed alone does not prove the fuselage is decelerated. Braking
                // follows the actual horizontal velocity.
                float backBrake = Mathf.Clamp01(horizontalMotion.magnitude / 8f);
                // In Unity negative Euler x raises the nose, so forward ground motion produces
                // nose-up braking of up to 9°.
                pitch = -Mathf.Clamp(aircraftMotion.z * 1.45f, -9, 9);
                roll = Mathf.Clamp(aircraftMotion.x * 1.45f - command.roll * 12f, -18, 18);
                float brakeAngle = -Mathf.Clamp(requiredAlpha + flightPathAngle + .025f, -.10f, .13f) * Mathf.Rad2Deg;
                // Toward the wing's trim brake angle, fully at 8 m/s horizontal speed and full
                // wing weight.
                pitch = Mathf.Lerp(pitch, brakeAngle, backBrake * wingWeight);
            }
            else
            {
                // Pitch blends from a slight 0.025 rad nose-down at low speed to the wing alpha
                // needed at cruise.
                pitch = -Mathf.Lerp(-.025f, cruiseAlpha, wingWeight) * Mathf.Rad2Deg;
                roll = -command.roll * Mathf.Lerp(22f, 38f, wingWeight);
            }
            // As the wing takes over, roll stick also adds turn rate for coordinated turns.
            yawRate = (command.yaw * 42f + command.roll * 20f * wingWeight) * Mathf.Deg2Rad;
            // Rotor lift is divided by the up-vector's vertical component to keep vertical thrust
            // when tilted, but never by less than 0.65.
            float tilt = Mathf.Max(TransitionReadySeconds, (attitude * Vector3.up).y);
            // Rotors supply whatever lift the wing lacks, with a floor that fades out as
            // wingWeight reaches 1.
            LiftCollective = Mathf.Max(config.MassKg * .4f * (1f - wingWeight),
                (requiredLift - WingLiftN) / tilt);
        }

        public Quaternion Attitude(float heading)
        {
            return Quaternion.Euler(pitch, heading, roll);
        }

        public float YawRate { get { return yawRate; } }

        /// <summary>
        /// Control surfaces give no torque below half cruise airspeed; above it the request is
        /// scaled by 0.8, wing weight and stall authority, then limited per axis by dynamic
        /// pressure times a lever length.
        /// </summary>
        public Vector3 SurfaceTorque(Vector3 requested)
        {
            float wingWeight = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(this.wing.cruiseSpeedMs * .5f, this.wing.cruiseSpeedMs, ForwardAirspeed));
            float scale = .8f * wingWeight * surfaceAuthority;
            float chord = this.wing.wingAreaM2 / this.wing.spanM;
            var limit = dynamicArea * new Vector3(chord * .82f, this.wing.spanM * .12f, this.wing.spanM * .24f);
            return new Vector3(
                Mathf.Clamp(requested.x * scale, -limit.x, limit.x),
                Mathf.Clamp(requested.y * scale, -limit.y, limit.y),
                Mathf.Clamp(requested.z * scale, -limit.z, limit.z));
        }

        public Vector3 AirplaneTorque(Quaternion rotation, Vector3 rates, PilotCommand command,
            float rho, float minInertia, float dt)
        {
            float wingChord = this.wing.wingAreaM2 / this.wing.spanM;
            float speed = Mathf.Max(4, ForwardAirspeed);
            // Uses cruise speed, not current airspeed, for a fixed trim lift coefficient.
            float dynamic = .5f * rho * this.wing.cruiseSpeedMs * this.wing.cruiseSpeedMs * this.wing.wingAreaM2;
            float requiredCruiseCl = Mathf.Clamp(
                (config.MassKg * 9.80665f / Mathf.Max(1, dynamic) - this.wing.zeroLiftOffset) / this.wing.liftSlope,
                -.08f, .12f);
            // Divide visual artificial-horizon error by the aircraft's authored deflection limit.
            // As with SurfaceTorque, real deflection remains the SI value below.
            float targetPitch = command.pitch * .28f;
            float targetRoll = -command.roll * .13f;
            var attitude = FlightRecorder.AircraftAngles(rotation);
            if (config.mode == ControlMode.Angle)
            {
                // Full roll stick asks for 50° bank; the cosine is floored so required lift stays
                // bounded in steep banks.
                float requestedBank = command.roll * 50f;
                float cosineBank = Mathf.Max(TransitionReadySeconds,
                    Mathf.Cos(requestedBank * Mathf.Deg2Rad));
                float requiredCl = Mathf.Clamp(
                    (config.MassKg * 9.80665f / Mathf.Max(1f, dynamicArea * cosineBank)
                        - this.wing.zeroLiftOffset) / this.wing.liftSlope, -.12f, .12f);
                // Nose-up offset runs from -5° at low throttle to 0 at 40% throttle, with 25° more
                // per unit of pitch stick.
                float noseUp = Mathf.Lerp(-5f, 0f,
                    Mathf.InverseLerp(.08f, .4f, command.throttle)) - command.pitch * 25f;
                float liftTrim = TransitionReadySeconds * (requiredCl - requiredCruiseCl);
                targetPitch = Mathf.Clamp(
                    ((attitude.y - noseUp) * Mathf.Deg2Rad - requiredCl) * 2.4f - liftTrim,
                    -.34f, .34f);
                targetRoll = Mathf.Clamp(
                    -Mathf.DeltaAngle(attitude.x, requestedBank) * Mathf.Deg2Rad * .56f,
                    -.19f, .19f);
            }
            float roll = Mathf.Clamp(attitude.x, -65, 65) * Mathf.Deg2Rad;
            // Coordinated-turn rate g·tan(roll)/V, faded out as the aircraft nears knife-edge or
            // inverted: 30° at 20 m/s gives about 0.28 rad/s.
            float turnRate = Mathf.Clamp01((rotation * Vector3.up).y * 2f)
                * 9.80665f * Mathf.Tan(roll) / speed;

            float pitchError = targetPitch + TransitionReadySeconds * (alpha - requiredCruiseCl);
            float yawCommand = command.yaw * .1f;
            float rudderCommand = yawCommand + .33f * sideslip;
            float aileronCommand = targetRoll - .025f * sideslip;
            // Normalized deflections for display, using the same limits the targets are clamped
            // to.
            VisualControls = new Vector3(
                Mathf.Clamp(targetPitch / .34f, -1, 1),
                Mathf.Clamp(yawCommand / .1f, -1, 1),
                Mathf.Clamp(-targetRoll / .19f, -1, 1));
            var authority = dynamicArea * surfaceAuthority;
            // Torque per axis is dynamic pressure times area times authority times a lever (chord
            // for x, span for y and z) times the clamped command.
            var cruise = authority * new Vector3(
                wingChord * Mathf.Clamp(pitchError, -.55f, .55f),
                this.wing.spanM * Mathf.Clamp(rudderCommand, -.22f, .22f),
                this.wing.spanM * Mathf.Clamp(aileronCommand, -.28f, .28f));

            // Wing dihedral and fixed fins are proportional stability, not aerobatic rate authority.
            float maximum = .75f * minInertia / dt;
            float pitchStability = authority * wingChord * wingChord / speed;
            float rollStability = authority * this.wing.spanM * this.wing.spanM / speed;
            float yawStability = authority * this.wing.spanM * this.wing.spanM / speed;
            var damp = new Vector3(
                Mathf.Min(13f * pitchStability, maximum) * rates.x,
                Mathf.Min(1.7f * yawStability, maximum) * (rates.y - turnRate),
                Mathf.Min(1.3f * rollStability, maximum) * rates.z);
            return cruise - damp;
        }

        public MotorPoint Pusher(double voltage, double density, float temperature)
        {
            if (pusherDuty <= 0f) return default(MotorPoint);
            // Propeller pitch speed in m/s: kv 500 at 22.2 V and 50% duty is 5550 rpm, with a
            // 10-inch pitch about 23.5 m/s.
            double thrustSpeed = wing.pusherMotor.kv * voltage * pusherDuty
                * wing.pusherProp.pitchInch * .0254 / 60.0;
            // Advance is 1 at standstill and 0 once airspeed reaches the pitch speed.
            float advance = Mathf.Clamp01(1f - ForwardAirspeed / Mathf.Max(1f, (float)thrustSpeed));
            return Powertrain.Evaluate(pusherDuty, voltage, density,
                wing.pusherMotor, wing.pusherProp, config.escCurrentA, temperature, null,
                advance, Mathf.Lerp(.35f, 1f, advance));
        }

        /// <summary>
        /// Records pusher rpm, pushes along the body's forward axis and returns the current drawn
        /// for the caller's power accounting.
        /// </summary>
        public float ApplyPusher(Rigidbody body, double voltage, double density, float temperature)
        {
            var point = Pusher(voltage, density, temperature);
            PusherRpm = (float)point.rpm;
            body.AddForce(body.rotation * Vector3.forward * (float)point.thrustN);
            return (float)point.currentA;
        }
    }
}
