/*
 * Stores a symmetric 3x3 inertia tensor as two vectors, applies it to a vector, adds point masses
 * to it, and diagonalises it with Jacobi rotations to get principal moments and a rotation to the
 * principal frame. Validate calls PrincipalAxes, so the physical-realisability check runs on the
 * eigenvalues that solver produces. Because InertiaTensor is a struct, AddPointMass changes only
 * the instance it is called on, not copies made earlier.
 */
using System;
using UnityEngine;

namespace CalroNia
{
    /// <summary>
    /// Full symmetric rigid-body inertia tensor in the stored model frame.
    /// kg*m^2; off-diagonal terms (xy, xz, yz) are the products of inertia with their negative sign included.
    /// </summary>
    public struct InertiaTensor
    {
        /// <summary>
        /// Holds Ixx, Iyy and Izz in x, y and z.
        /// </summary>
        public Vector3 diagonal;
        /// <summary>
        /// Packs the xy term in x, the xz term in y and the yz term in z; Multiply and
        /// PrincipalAxes both rely on this order.
        /// </summary>
        public Vector3 offDiagonal;

        public InertiaTensor(Vector3 diagonal, Vector3 offDiagonal) { this.diagonal = diagonal; this.offDiagonal = offDiagonal; }

        public Vector3 Multiply(Vector3 v)
        {
            // Rebuilds the full symmetric matrix row by row from the six stored values; e.g.
            // diagonal (1,2,3) with zero offDiagonal and v=(1,1,1) gives (1,2,3).
            return new Vector3(diagonal.x * v.x + offDiagonal.x * v.y + offDiagonal.y * v.z,
                               offDiagonal.x * v.x + diagonal.y * v.y + offDiagonal.z * v.z,
                               offDiagonal.y * v.x + offDiagonal.z * v.y + diagonal.z * v.z);
        }

        /// <summary>Adds a point mass at r from the origin: I += m(r^2 E - r r^T).</summary>
        public void AddPointMass(float mass, Vector3 r)
        {
            // Each moment grows by the mass times its squared distance from that axis: 2 kg at
            // r=(1,0,0) adds (0,2,2).
            diagonal += mass * new Vector3(r.y * r.y + r.z * r.z, r.x * r.x + r.z * r.z, r.x * r.x + r.y * r.y);
            // Subtracting keeps the stored negative sign of the products of inertia.
            offDiagonal -= mass * new Vector3(r.x * r.y, r.x * r.z, r.y * r.z);
        }

        /// <summary>Jacobi eigen-decomposition. The rotation uses the second and third eigenvectors as up and forward in stored-frame coordinates.</summary>
        public void PrincipalAxes(out Vector3 moments, out Quaternion rotation)
        {
            var A = new double[,] { { diagonal.x, offDiagonal.x, offDiagonal.y }, { offDiagonal.x, diagonal.y, offDiagonal.z }, { offDiagonal.y, offDiagonal.z, diagonal.z } };
            var V = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            // Each pass zeroes the currently largest off-diagonal element, and there are at most
            // 32 passes.
            for (int iter = 0; iter < 32; iter++)
            {
                int p = 0, q = 1;
                if (Math.Abs(A[0, 2]) > Math.Abs(A[p, q])) { p = 0; q = 2; }
                if (Math.Abs(A[1, 2]) > Math.Abs(A[p, q])) { p = 1; q = 2; }
                // An already diagonal tensor stops here with V as the identity, so the rotation
                // comes out as identity.
                if (Math.Abs(A[p, q]) < 1e-12) break;
                // This angle makes the rotated (p,q) element zero.
                double theta = 0.5 * Math.Atan2(2 * A[p, q], A[q, q] - A[p, p]);
                double c = Math.Cos(theta), s = Math.Sin(theta);
                double app = A[p, p], aqq = A[q, q], apq = A[p, q];
                A[p, p] = c * c * app - 2 * s * c * apq + s * s * aqq;
                A[q, q] = s * s * app + 2 * s * c * apq + c * c * aqq;
                // The zero is written directly rather than computed, so no rounding residue is
                // left.
                A[p, q] = A[q, p] = 0.0;
                for (int k = 0; k < 3; k++)
                {
                    if (k == p || k == q) continue;
                    double akp = A[k, p], akq = A[k, q];
                    A[p, k] = A[k, p] = c * akp - s * akq;
                    A[q, k] = A[k, q] = s * akp + c * akq;
                }
                // V accumulates every rotation; its columns end up as eigenvectors in the stored
                // frame, in the same order as the moments.
                for (int k = 0; k < 3; k++)
                {
                    double vp = V[k, p], vq = V[k, q];
                    V[k, p] = c * vp - s * vq;
                    V[k, q] = s * vp + c * vq;
                }
            }
            // The moments are not sorted; they keep the order the sweeps leave them in.
            moments = new Vector3((float)A[0, 0], (float)A[1, 1], (float)A[2, 2]);
            Vector3 up = new Vector3((float)V[0, 1], (float)V[1, 1], (float)V[2, 1]);
            Vector3 front = new Vector3((float)V[0, 2], (float)V[1, 2], (float)V[2, 2]);
            // LookRotation maps +Z onto the third eigenvector and orients +Y toward the second,
            // giving a rotation from the stored axes onto the principal axes.
            rotation = Quaternion.LookRotation(front, up);
        }

        /// <summary>Rejects non-finite values and non-positive or physically unrealisable principal moments.</summary>
        public void Validate()
        {
            foreach (float value in new[] { diagonal.x, diagonal.y, diagonal.z, offDiagonal.x, offDiagonal.y, offDiagonal.z })
                if (!float.IsFinite(value)) throw new ArgumentException(Loc.T("Тензор инерции содержит нечисловое значение."));
            PrincipalAxes(out var moments, out _);
            // This is the triangle inequality with a small relative tolerance: moments (1,1,2)
            // pass because 2·2 equals the sum 4, while (1,1,3) fail because 6 exceeds 5.
            float maximum = Mathf.Max(moments.x, moments.y, moments.z), sum = moments.x + moments.y + moments.z;
            // Each moment must also lie between 1e-6 and 10000 kg·m².
            if (Mathf.Min(moments.x, moments.y, moments.z) < 1e-6f || maximum > 10000f || 2f * maximum > sum + sum * 1e-5f) throw new ArgumentException(Loc.T("Тензор инерции должен быть положительным и физически реализуемым (I1 ≤ I2 + I3)."));
        }
    }
}
