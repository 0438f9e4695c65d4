/*
 * Corrects a rotor's reference thrust and torque for axial climb or descent, crossflow and ground
 * proximity. Evaluate derives the hover induced velocity from the reference point's thrust and the
 * disc area, solves for the actual induced velocity with InducedVelocity, and reduces it near the
 * ground. It then compares the blade inflow angle with the reference angle to get a thrust ratio,
 * and blends induced and profile power terms into a torque ratio, returned together in a
 * RotorFlow.
 */
using System;
using UnityEngine;

namespace CalroNia
{
    /// <summary>Thrust and torque correction factors and induced velocity of a
    /// rotor in axial and crossflow air, relative to a reference motor point.</summary>
    public readonly struct RotorFlow
    {
        /// <summary>
        /// Multiplier on the reference thrust, clamped by Evaluate to [0.05, 1.35].
        /// </summary>
        public readonly double ThrustFactor;
        public readonly double TorqueFactor;
        /// <summary>
        /// Induced velocity after the ground-effect reduction, in m/s.
        /// </summary>
        public readonly double InducedMs;
        /// <summary>
        /// True when the requested axial speed fell below the descent floor and was clamped to it.
        /// </summary>
        public readonly bool DescentApproximation;
        public RotorFlow(double thrust, double torque, double induced, bool descentApproximation) { ThrustFactor = thrust; TorqueFactor = torque; InducedMs = induced; DescentApproximation = descentApproximation; }
    }

    public static class RotorAerodynamics
    {
        /// <summary>General axial + crossflow rotor model. Induced velocity is
        /// the positive root of v = Vh^2/sqrt(U^2+(U+v)^2), giving the
        /// momentum, transition and last-ditch descent branches in one solution.
        /// Performance factors are ratios to the reference point.</summary>
        public static RotorFlow Evaluate(MotorPoint reference, PropSpec prop, double density, double axialMs, double crossMs, double groundHeightM, double upwardAlignment)
        {
            // With no usable reference operation, neutral factors and zero induced velocity are
            // returned.
            if (reference.rpm < 1 || reference.thrustN < 0.00001) return new RotorFlow(1, 1, 0, false);
            // The radius in metres is diameter·0.0254/2; hover = sqrt(T/(2ρA)). For example, a
            // 5-inch prop at 4 N and ρ 1.225 gives about 11.35 m/s.
            double radius = prop.diameterInch * 0.0127, hover = Math.Sqrt(reference.thrustN / (2 * density * Math.PI * radius * radius));
            // reTip is the blade speed at 75% radius. The floor limits descent: with hover 11.35
            // m/s and no crossflow, descent faster than about 3.97 m/s is clamped and flagged.
            double reTip = reference.rpm * Math.PI / 30 * (0.75 * radius), minimumAxial = -0.35 * hover - 0.55 * crossMs; bool deepDescent = axialMs < minimumAxial;
            double axial = Math.Max(axialMs, minimumAxial), induced = InducedVelocity(hover, axial, crossMs);
            // Hovering very close to a surface reduces induced velocity.
            // The ground-effect reduction is capped and limited to near-axial, near-hover conditions.
            double igeEffect = radius / (4 * Math.Max(groundHeightM, 0.5 * radius)), axisFraction = Powertrain.Clamp(upwardAlignment, 0, 1);
            // Alignment is squared and then weakened by crossflow; crossflow equal to the hover
            // velocity halves it.
            axisFraction = axisFraction * axisFraction / (1 + Math.Pow(crossMs / hover, 2));
            induced *= Math.Sqrt(1 - igeEffect * igeEffect * axisFraction);
            // Blade pitch angle at 75% radius, where the circumference is 2π·0.75R.
            double pitchCircumference = Math.PI * 1.5 * radius, pitchAngle = Math.Atan(prop.pitchInch * 0.0254 / pitchCircumference);
            double referenceAlpha = Math.Atan2(hover, reTip), flowAlpha = Math.Atan2(axial + induced, reTip);
            // Thrust rises as the inflow angle drops below the hover reference, scaled by the
            // margin between pitch angle and reference angle, with that margin floored at 0.06
            // rad.
            double thrustFactor = Powertrain.Clamp(1 + (referenceAlpha - flowAlpha) / Math.Max(0.06, pitchAngle - referenceAlpha), 0.05, 1.35);
            // Share of reference shaft power that is ideal induced power T·vh, capped at 0.85.
            double powerFraction = Powertrain.Clamp(reference.thrustN * hover / Math.Max(0.001, reference.shaftPowerW), 0, 0.85);
            // reTip/0.75 is the full tip speed; the squared advance ratio is capped at 0.25, so
            // this profile term never exceeds 1.375.
            double horizontal = 1 + 1.5 * Math.Min(0.25, Math.Pow(crossMs / (reTip / 0.75), 2));
            // Induced-power scaling, taken as zero when the net inflow through the disc is upward.
            double axialStall = thrustFactor * Math.Max(0, axial + induced) / hover;
            double torqueFactor = Powertrain.Clamp((1 - powerFraction) * horizontal + powerFraction * axialStall, 0.15, 2.5);
            return new RotorFlow(thrustFactor, torqueFactor, induced, deepDescent);
        }

        /// <summary>
        /// Bisects v·sqrt(transverse² + (axial+v)²) = hover² over 18 halvings, which shrinks the
        /// initial bracket about 262000-fold.
        /// </summary>
        public static double InducedVelocity(double hover, double axial, double transverse)
        {
            // Pure hover returns the hover velocity exactly.
            if (axial == 0 && transverse == 0) return hover;
            // The upper bound is hover plus the descent speed. When crossflow is small relative to
            // axial flow, the lower bound starts at the descent speed, which forces the root above
            // it.
            double high = Math.Max(0, -axial) + hover, low = transverse * transverse >= axial * axial / 8 ? 0 : Math.Max(0, -axial);
            double transverse2 = transverse * transverse, hover2 = hover * hover;
            for (int i = 0; i < 18; i++)
            {
                double guess = (low + high) * 0.5, inflow = axial + guess;
                // A product above hover² means the guess is too high.
                if (guess * Math.Sqrt(transverse2 + inflow * inflow) > hover2) high = guess; else low = guess;
            }
            return (low + high) * 0.5;
        }
    }
}
