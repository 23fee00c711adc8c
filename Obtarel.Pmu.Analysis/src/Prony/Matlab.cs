using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using ComplexMatrix = MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex>;
using DoubleMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>;
using Vector = MathNet.Numerics.LinearAlgebra.Vector<double>;
using log4net;

namespace Obtarel.Pmu.Analysis.Prony
{
    /// <summary>
    /// This class provides wrapper to Matlab functions. Its higher level function conceptually works 
    /// the same as Matlab functions.
    /// </summary>
    /// <remarks>
    /// Matlab reference: http://www.mathworks.com/help/signal/ref/residuez.html
    /// </remarks>
    public class Matlab
    {
        /// <summary>
        /// From the paper - Performance Characteristics of a Modified Matrix Pencil Method for Estimating Power System Modes using Synchrophasor Measurements
        /// Due to difficulty in interpretation, we won't be using it for mode meter. Instead we have converted residue function from matlab.
        /// http://www.rfmw.em.keysight.com/rfcomblog/wp-content/uploads/2013/05/Residue-Function-Post-2x1.pdf
        /// </summary>
        /// <param name="input"></param>
        /// <param name="fs"></param>
        /// <param name="settings"></param>
        /// <param name="criteria"></param>
        /// <returns></returns>
        public static ModeList ApplyProny(double[] input, int fs, EstimationSettings settings, PronySortCriteria criteria = PronySortCriteria.Magnitude)
        {
            int order = settings.EstOrder;
            int decreasingOrder = order;

            TfParams tf = Prony(input, order, order);

            int i;
            // Drops trailing coefficient pairs where both b and a are below 1e-8, and lowers the
            // usable order for each one. Reaching 1 means no usable model remains, so an empty
            // list is returned.
            for (i = tf.b.Length - 1; Math.Abs(tf.b[i]) < 1e-8 && Math.Abs(tf.a[i]) < 1e-8 && decreasingOrder > 1; decreasingOrder--, i--) ;
            if (decreasingOrder == 1)
            {
                return ModeList.Empty();
            }
            if (decreasingOrder < order)
            {
                // The first decreasingOrder + 1 coefficients of each polynomial, up to the last
                // pair not dropped, are kept for the residue expansion.
                Array.Resize(ref tf.b, decreasingOrder + 1);
                Array.Resize(ref tf.a, decreasingOrder + 1);
            }

            ResidueParams residues = ResidueZ(tf.b, tf.a);

            Complex[] Rall = residues.R;
            for (int j = 0; j < Rall.Length; j++)
            {
                // Residues whose imaginary part is below 1e-17 are made exactly real, so their
                // phase is exactly 0 or π instead of a tiny angle.
                if (Math.Abs(Rall[j].Imaginary) < 1e-17) Rall[j] = new Complex(Rall[j].Real, 0);
            }

            // A discrete pole z maps to s = ln(z)·fs. The real part is the damping sigma in 1/s,
            // and imaginary/(2π) is the frequency in Hz. For example, z = 0.99·e^(i·0.0628) with
            // fs = 30 gives sigma ≈ -0.30 and freq ≈ 0.30 Hz.
            Complex[] pall = MapArray(residues.P, c => Complex.Log(c) * fs);
            double[] sigma_list = MapArray(pall, p => p.Real);
            double[] Fall = MapArray(pall, p => p.Imaginary / 2 / Math.PI);

            var modelist = new List<PronyMode>();
            for (int k = 0; k < Rall.Length; k++)
            {
                // A conjugate pole pair gives +f and -f. Taking the absolute value lets both land
                // in the same mode in the merge below, which adds their magnitudes.
                var freq = Math.Abs(Fall[k]);

                if (freq < settings.MinFreq || freq > settings.MaxFreq) continue;
                if (sigma_list[k] < settings.MinSigma) continue;
                var mag = Rall[k].Magnitude;
                if (mag < settings.MinAmplitude)  continue;
                // The upper amplitude limit applies only to oscillatory modes. Terms below 1e-5 Hz
                // are kept at any size.
                if ((mag > settings.MaxAmplitude) && Math.Abs(freq) > 1e-5) continue;
                double phase = Rall[k].Phase;


                // Sigma and frequency must match within 1e-6. The phase term is a signed
                // difference of absolute values, so it holds whenever |m.Phase| is at most |phase|
                // + 1e-6.
                PronyMode existingMode = modelist.FirstOrDefault(
                    m =>
                        Math.Abs(m.Sigma - sigma_list[k]) < 1e-6 &&
                        Math.Abs(m.Freq - freq) < 1e-6 &&
                        Math.Abs(m.Phase) - Math.Abs(phase) < 1e-6);
                if (existingMode != null)
                {
                    existingMode.Magnitude += mag;
                    continue;
                }

                // At most `order` distinct modes are kept. Later candidates are ignored, but
                // duplicates found before this point still add to existing modes.
                if (modelist.Count >= order) break;

                PronyMode mode = new PronyMode(mag, phase, sigma_list[k], freq);
                modelist.Add(mode);
            }

            // Sorting by negative magnitude gives descending magnitude order.
            modelist.Sort((PronyMode m) => -m.Magnitude);

            return new ModeList(modelist);
        }

        private static Tout[] MapArray<T, Tout>(T[] array, Func<T, Tout> func)
        {
            Tout[] arrayNew = new Tout[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                arrayNew[i] = func(array[i]);
            }
            return arrayNew;
        }

        private static Tout[] MapArray<T, Tout>(T[] array, Func<T, int, Tout> func)
        {
            Tout[] arrayNew = new Tout[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                arrayNew[i] = func(array[i], i);
            }
            return arrayNew;
        }


        /// <summary>
        /// Result of deconv function
        /// </summary>
        public class DeconvParams
        {
            /// <summary>
            /// Quotient
            /// </summary>
            public double[] Q;
            /// <summary>
            /// Residue
            /// </summary>
            public double[] R;
        }

        /// <summary>
        /// Deconvolve vectors.
        /// </summary>
        /// <param name="b">Numerator Vector</param>
        /// <param name="a">Denominator Vector</param>
        /// <returns></returns>
        public static DeconvParams Deconv(double[] b, double[] a)
        {
            if (a[0] == 0) throw new MatlabException("First coeff of a cannot be zero");

            // When a is longer than b the quotient is all zeros and b itself is the remainder.
            if (a.Length > b.Length)
            {
                double[] q = new double[a.Length];
                double[] r = b;
                return new DeconvParams() { Q = q, R = r };
            }

            // Filtering a unit impulse through b/a gives the quotient coefficients as its first
            // b.Length - a.Length + 1 samples, which is polynomial long division. The remainder is
            // b - a*q. For example, b = [1, 3, 2] and a = [1, 1] give q = [1, 2] and r = [0, 0,
            // 0].
            double[] x = new double[b.Length - a.Length + 1];
            x[0] = 1;
            var filterParams = Filter(b, a, CreateMatrix.Dense(x.Length, 1, x));

            double[] q2 = Conv(a, filterParams.Y.AsColumnMajorArray());
            for (int i = 0; i < q2.Length; i++)
            {
                q2[i] = b[i] - q2[i];
            }

            return new DeconvParams() { Q = filterParams.Y.AsColumnMajorArray(), R = q2 };
        }

        /// <summary>
        /// Convolution of two vectors.
        /// </summary>
        /// <param name="a">vector 1</param>
        /// <param name="b">vector 2</param>
        /// <returns></returns>
        public static double[] Conv(double[] a, double[] b)
        {
            // The inputs are swapped so that a is the longer signal and b is used as an FIR filter
            // over it.
            if (a.Length < b.Length)
            {
                double[] tmp = a;
                a = b;
                b = tmp;
            }

            // The filtered output gives the first a.Length terms of the full convolution. The
            // final filter state holds the remaining b.Length - 1 tail terms, which are appended
            // below. For example, [1, 2, 3] * [1, 1] gives Y = [1, 3, 5] and Z = [3], so the
            // result is [1, 3, 5, 3].
            var filterParams = Filter(b, new double[] { 1 }, CreateMatrix.Dense(a.Length, 1, a));

            double[] answer = filterParams.Y.AsColumnMajorArray();

            if (b.Length > 1)
            {
                Array.Resize(ref answer, a.Length + b.Length - 1);

                if (filterParams.Z != null)
                {
                    double[] zArr = filterParams.Z.AsColumnMajorArray();
                    Array.Copy(zArr, 0, answer, a.Length, zArr.Length);
                }
            }
            return answer;
        }

        public class CosWindow
        {
            public enum WindowType
            {
                Undefined,
                Hann,
            }
            public static double[] GetCoeffs(WindowType win, int n)
            {
                // http://www.mathworks.com/help/signal/ref/hann.html#bti9r3l
                if (n < 4)
                {
                    if (n == 0)
                        return new double[0];
                    if (n == 1)
                        return new double[] { 1 };
                    if (n == 2)
                        return new double[2];
                    if (n == 3)
                        return new double[] { 0, 1, 0 };
                }

                double[] w = new double[n];
                int half = n / 2;
                // For odd n, half rounds up so the centre sample is computed rather than mirrored.
                if ((n & 1) == 1)
                {
                    half = (n + 1) / 2;
                }

                if (win == WindowType.Hann)
                {
                    for (int i = 0; i < half; i++)
                    {
                        w[i] = 0.5 * (1 - Math.Cos(2 * Math.PI * i / (n - 1)));
                    }
                }
                else
                {
                    throw new NotImplementedException(string.Format("window '{0}' not implemented", win));
                }

                // The second half mirrors the first, so the window is exactly symmetric. For
                // example, n = 5 gives [0, 0.5, 1, 0.5, 0].
                for (int i = half; i < n; i++)
                {
                    w[i] = w[n - i - 1];
                }

                return w;
            }
        }

        /// <summary>
        /// Hann function implementation of Matlab.]
        /// </summary>
        /// <param name="n">length of desired window</param>
        /// <returns></returns>
        public static double[] Hann(int n)
        {
            return CosWindow.GetCoeffs(CosWindow.WindowType.Hann, n);
        }

        /// <summary>
        /// DiagonalDisplay matrix
        /// </summary>
        /// <param name="v">Diagonal elements. 1D Vector</param>
        /// <param name="k">Kth off diagonal</param>
        /// <returns></returns>
        public static DoubleMatrix Diag(double[] v, int k = 0)
        {
            // The matrix grows by |k| so that the whole vector fits on the off-diagonal.
            int n = Math.Abs(k) + v.Length;
            double[] data = new double[n * n];

            int step = n + 1;
            // Indices are column-major. For k ≤ 0 the diagonal starts at row -k of column 0; for k
            // > 0 it starts at column k (index k·n). A step of n + 1 moves one row down and one
            // column right. For example, two values with k = -1 give a 3×3 matrix with entries at
            // (1,0) and (2,1).
            int index = k <= 0 ? -k : k * n;

            for (int i = 0; i < v.Length; i++, index += step)
            {
                data[index] = v[i];
            }

            return CreateMatrix.Dense(n, n, data);
        }

        /// <summary>
        /// DiagonalDisplay matrix
        /// </summary>
        /// <param name="value">Diagonal value</param>
        /// <param name="size">Diagonal size</param>
        /// <param name="k">Kth off diagonal</param>
        /// <returns></returns>
        public static DoubleMatrix Diag(double value, int size, int k = 0)
        {
            int n = Math.Abs(k) + size;
            double[] data = new double[n * n];

            int step = n + 1;
            int index = k <= 0 ? -k : k * n;

            for (int i = 0; i < size; i++, index += step)
            {
                data[index] = value;
            }

            return CreateMatrix.Dense(n, n, data);
        }

        /// <summary>
        /// Identity matrix.
        /// </summary>
        /// <param name="order">Order of the matrix.</param>
        /// <returns></returns>
        public static DoubleMatrix Eye(int order)
        {
            return CreateMatrix.DiagonalIdentity<double>(order);
        }

        /// <summary>
        /// Result of the filter function.
        /// </summary>
        public class FilterParams<T> where T : struct, IEquatable<T>, IFormattable
        {
            /// <summary>Filtered data.</summary>
            public Matrix<T> Y;
            /// <summary>Final conditions.</summary>
            public Matrix<T> Z;
        }

        /// <summary>
        /// Filter data. x must be a column-major matrix. See matlab function.
        /// Limitation: nargout(Z_in) = 1, does not support cell array output for Z.
        /// </summary>
        /// <param name="b_in">Numerator vector</param>
        /// <param name="a_in">Denominator vector</param>
        /// <param name="X_in">Input matrix</param>
        /// <param name="Z_in">Initial conditions</param>
        /// <param name="reverse">The operation is executed from Right to Left if true </param>
        /// <returns></returns>
        public static FilterParams<double> Filter(double[] b_in, double[] a_in, DoubleMatrix X_in, DoubleMatrix Z_in = null, bool reverse = false)
        {
            return FilterInternal(b_in, a_in, X_in, Z_in, reverse);
        }

        private static FilterParams<double> FilterInternal(double[] b_in, double[] a_in, DoubleMatrix X_in, DoubleMatrix Z_in, bool reverse = false)
        {
            if (b_in == null || a_in == null || X_in == null) throw new ArgumentNullException("b_in, a_in and X_in cannot be null");

            int lenB = b_in.Length;
            int lenA = a_in.Length;

            // filtering condition of simple ratio of polynomials
            if (lenB == 1 && lenA == 1)
            {
                DoubleMatrix yScaled = X_in * (b_in[0] / a_in[0]);
                return new FilterParams<double> { Y = yScaled, Z = null };
            }

            int mx = X_in.RowCount, nx = X_in.ColumnCount;

            // If any dimension is zero, the result has both Y and Z null.
            if (lenB * lenA * mx * nx == 0)
            {
                // an empty array x, or FIR filter
                return new FilterParams<double>();
            }

            // Create normalized vectors, so that denominator will start with 1

            // remember: these could be different lengths
            double[] b = b_in;
            double[] a = a_in;
            // The kernels index b and a up to `order` and assume a[0] == 1. The inputs are
            // zero-padded to equal length and divided by a[0]. Copies are made, so the caller's
            // arrays are not changed.
            bool normalize = ((lenB != lenA) || (a[0] != 1));
            int order = (lenB > lenA ? lenB : lenA) - 1;
            if (normalize)
            {
                if (lenA < lenB)
                {
                    // Make sure a is as long as b
                    a = new double[lenB];
                    Array.Copy(a_in, 0, a, 0, a_in.Length);
                }
                else a = CloneArray(a_in);

                if (lenB < lenA)
                {
                    // Make sure b is as long as a
                    b = new double[lenA];
                    Array.Copy(b_in, 0, b, 0, b_in.Length);
                }
                else b = CloneArray(b_in);

                if (a_in[0] != 1)
                {
                    // A zero a[0] makes Normalize throw a MatlabException.
                    Normalize(b, a_in[0]);
                    Normalize(a, a_in[0]);
                }
            }

            // Init vector zi if empty
            double[] z = new double[order];
            if (Z_in != null)
            {
                var zArr = Z_in.AsColumnMajorArray();
                // The initial state must hold exactly max(lenA, lenB) - 1 values.
                if (zArr.Length != z.Length) throw new ArgumentException("Z_in dimensions must be equal to max(na,nb)-1");

                Array.Copy(zArr, z, z.Length);
            }

            //Y = filter(b,a,Xin);
            bool forward = !reverse;

            var x = X_in.AsColumnMajorArray();
            var y = new double[mx * nx];

            if (forward)
            {
                // UnrolledCalcN handles filter order N - 1, that is, N taps. Orders above 6 use
                // the general loop.
                switch (order)
                {
                    case 1:
                        UnrolledCalc2(x, mx, nx, a, b, z.Length != 0 ? z : new double[1], y);
                        break;
                    case 2:
                        UnrolledCalc3(x, mx, nx, a, b, z.Length != 0 ? z : new double[1], y);
                        break;
                    case 3:
                        UnrolledCalc4(x, mx, nx, a, b, z.Length != 0 ? z : new double[1], y);
                        break;
                    case 4:
                        UnrolledCalc5(x, mx, nx, a, b, z.Length != 0 ? z : new double[1], y);
                        break;
                    case 5:
                        UnrolledCalc6(x, mx, nx, a, b, z.Length != 0 ? z : new double[1], y);
                        break;
                    case 6:
                        UnrolledCalc7(x, mx, nx, a, b, z.Length != 0 ? z : new double[1], y);
                        break;
                    default:
                        GeneralCalcN(x, mx, nx, a, b, order, z.Length != 0 ? z : new double[1], y);
                        break;
                }
            }
            else
                GeneralCalcNR(x, mx, nx, a, b, order, z.Length != 0 ? z : new double[1], y);

            // The output has the same shape as the input.
            DoubleMatrix Y = CreateMatrix.Dense(mx, nx, y);
            // The final state is returned as order × nx, so it can be passed back as Z_in to
            // continue the same signal.
            DoubleMatrix Z = z.Length != 0 ? CreateMatrix.Dense(order, nx, z) : null;
            return new FilterParams<double> { Y = Y, Z = Z };
        }

        #region Filter IR - Utility Routines - Single and Double precision versions

        /// <summary>Copy a float array into a double array</summary>
        private static void CopySingleToDouble(double[] Z, float[] Zf, int N)
        {
            for (int i = 0; i < N; i++)
                Z[i] = (double)Zf[i];
        }

        /// <summary>Normalize the numerator and denominator index to start with 0</summary>
        private static void NormalizeBA(double[] ba, int nParam)
        {
            double denomFirstCoeff = ba[nParam];
            if (denomFirstCoeff == 0)
            {
                throw new MatlabException("1st element of A cannot be 0.");
            }

            int ii = 0;
            int iend = 2 * nParam;
            while (ii < iend)
            {
                ba[ii] /= denomFirstCoeff;
                ii++;
            }
        }

        private static void Normalize(double[] vect, double factor)
        {
            if (factor == 0)
            {
                throw new MatlabException("Normalization factor cannot be 0.");
            }
            for (int ii = 0; ii < vect.Length; ii++)
                vect[ii] /= factor;
        }

        private static void Normalize(ArraySegment<double> vect, double factor)
        {
            if (factor == 0)
            {
                throw new MatlabException("Normalization factor cannot be 0.");
            }
            for (int ii = vect.Offset; ii < vect.Offset + vect.Count; ii++)
                vect.Array[ii] /= factor;
        }

        #endregion

        #region Filter IR - Inner Calculation Loops

        #region No Loop Unroll, Arbitrary order -------------------------------------------

        /// <summary>Filter: General case - a filter of any order</summary>
        private static void GeneralCalcN(double[] X, int MX, int NX,
            double[] a, double[] b, int order, double[] Z, double[] Y)
        {
            double xn, yn;
            int i, ny = 0;
            int ofzx = 0;

            while (NX-- != 0)
            {
                var opx = ny + MX;
                while (ny < opx)
                {
                    // Get first X value
                    xn = X[ny];
                    // Calculate new Y & Z (first element)
                    yn = b[0] * xn + Z[ofzx];
                    for (i = 1; i < order; i++)
                    {
                        // More new Z values
                        Z[i - 1] = b[i] * xn + Z[i] - a[i] * yn;
                    }
                    // More new Z values
                    Z[order - 1] = b[order] * xn - a[order] * yn;
                    // Put new Y value into the output data vector
                    Y[ny++] = yn;
                }
                // Advance to next channel
                ofzx += order;
            }
        }

        #endregion

        #region Forwards loop, manually unrolled   --------------------------------------------

        /// <summary>Filter: 2nd order - order of the filter is 2</summary>
        private static void UnrolledCalc2(double[] X, int MX, int NX,
            double[] a, double[] b, double[] Z, double[] Y)
        {
            double xn, yn, z0;
            double a1 = a[1];

            int ofzx = 0;
            int ny = 0;

            while (NX-- != 0)
            {
                // The state is loaded into locals per column and written back after the column
                // ends, so Z holds the final conditions.
                z0 = Z[ofzx];

                var ly = ny + MX;
                while (ny < ly)
                {
                    xn = X[ny];

                    yn = b[0] * xn + z0;
                    z0 = b[1] * xn - a1 * yn;
                    Y[ny++] = yn;
                }
                Z[ofzx++] = z0;
            }
        }  // End of order 2sec

        /// <summary>Filter: 3rd order - order of the filter is 3</summary>
        private static void UnrolledCalc3(double[] X, int MX, int NX,
            double[] a, double[] b, double[] Z, double[] Y)
        {
            double xn, yn, zA, zB;
            double a1 = a[1];
            double a2 = a[2];

            int ny = 0;		// ptr -> samples in & out
            int ofzx = 0;	// ptr -> Z index

            while (NX-- != 0)
            {
                zA = Z[ofzx];
                zB = Z[0 + ofzx + 1];

                var ly = ny + MX;

                while (ny < ly)
                {
                    xn = X[ny];

                    yn = b[0] * xn + zA;
                    zA = b[1] * xn - a1 * yn + zB;
                    zB = b[2] * xn - a2 * yn;
                    Y[ny++] = yn;
                }
                Z[ofzx++] = zA;
                Z[ofzx++] = zB;
            }
        }  // End of Order 3

        /// <summary>Filter: 4th order - order of the filter is 4</summary>
        private static void UnrolledCalc4(double[] X, int MX, int NX,
            double[] a, double[] b, double[] Z, double[] Y)
        {
            double xn, yn, zA, zB, zC;
            double a1 = a[1];
            double a2 = a[2];
            double a3 = a[3];

            int ny = 0;		// ptr -> samples in & out
            int ofzx = 0;	// ptr -> Z index

            while (NX-- != 0)
            {
                zA = Z[ofzx];
                zB = Z[0 + ofzx + 1];
                zC = Z[0 + ofzx + 2];

                var ly = ny + MX;

                while (ny < ly)
                {
                    xn = X[ny];

                    yn = b[0] * xn + zA;
                    zA = b[1] * xn - a1 * yn + zB;
                    zB = b[2] * xn - a2 * yn + zC;
                    zC = b[3] * xn - a3 * yn;
                    Y[ny++] = yn;
                }
                Z[ofzx++] = zA;
                Z[ofzx++] = zB;
                Z[ofzx++] = zC;
            }

        }  // End of Order 4

        /// <summary>Filter: 5th order - order of the filter is 5</summary>
        private static void UnrolledCalc5(double[] X, int MX, int NX,
            double[] a, double[] b, double[] Z, double[] Y)
        {
            double xn, yn, zA, zB, zC, zD;
            double a1 = a[1];
            double a2 = a[2];
            double a3 = a[3];
            double a4 = a[4];

            int ny = 0;		// ptr -> samples in & out
            int ofzx = 0;	// ptr -> Z index

            while (NX-- != 0)
            {
                zA = Z[ofzx];
                zB = Z[0 + ofzx + 1];
                zC = Z[0 + ofzx + 2];
                zD = Z[0 + ofzx + 3];

                var ly = ny + MX;

                while (ny < ly)
                {
                    xn = X[ny];

                    yn = b[0] * xn + zA;
                    zA = b[1] * xn - a1 * yn + zB;
                    zB = b[2] * xn - a2 * yn + zC;
                    zC = b[3] * xn - a3 * yn + zD;
                    zD = b[4] * xn - a4 * yn;
                    Y[ny++] = yn;
                }
                Z[ofzx++] = zA;
                Z[ofzx++] = zB;
                Z[ofzx++] = zC;
                Z[ofzx++] = zD;
            }

        }  // End of Order 5

        /// <summary>Filter: 6th order - order of the filter is 6</summary>
        private static void UnrolledCalc6(double[] X, int MX, int NX,
            double[] a, double[] b, double[] Z, double[] Y)
        {
            double xn, yn, zA, zB, zC, zD, zE;
            double a1 = a[1];
            double a2 = a[2];
            double a3 = a[3];
            double a4 = a[4];
            double a5 = a[5];

            int ny = 0;		// ptr -> samples in & out
            int ofzx = 0;	// ptr -> Z index

            while (NX-- != 0)
            {
                zA = Z[ofzx];
                zB = Z[0 + ofzx + 1];
                zC = Z[0 + ofzx + 2];
                zD = Z[0 + ofzx + 3];
                zE = Z[0 + ofzx + 4];

                var ly = ny + MX;

                while (ny < ly)
                {
                    xn = X[ny];

                    yn = b[0] * xn + zA;
                    zA = b[1] * xn - a1 * yn + zB;
                    zB = b[2] * xn - a2 * yn + zC;
                    zC = b[3] * xn - a3 * yn + zD;
                    zD = b[4] * xn - a4 * yn + zE;
                    zE = b[5] * xn - a5 * yn;
                    Y[ny++] = yn;
                }
                Z[ofzx++] = zA;
                Z[ofzx++] = zB;
                Z[ofzx++] = zC;
                Z[ofzx++] = zD;
                Z[ofzx++] = zE;
            }
        }  // End of Order 6

        /// <summary>Filter: 7th order - order of the filter is 7</summary>
        private static void UnrolledCalc7(double[] X, int MX, int NX,
            double[] a, double[] b, double[] Z, double[] Y)
        {
            double xn, yn, zA, zB, zC, zD, zE, zF;
            double a1 = a[1];
            double a2 = a[2];
            double a3 = a[3];
            double a4 = a[4];
            double a5 = a[5];
            double a6 = a[6];

            int ny = 0;		// ptr -> samples in & out
            int ofzx = 0;	// ptr -> Z index

            while (NX-- != 0)
            {
                zA = Z[ofzx];
                zB = Z[0 + ofzx + 1];
                zC = Z[0 + ofzx + 2];
                zD = Z[0 + ofzx + 3];
                zE = Z[0 + ofzx + 4];
                zF = Z[0 + ofzx + 5];

                var ly = ny + MX;

                while (ny < ly)
                {
                    xn = X[ny];

                    yn = b[0] * xn + zA;
                    zA = b[1] * xn - a1 * yn + zB;
                    zB = b[2] * xn - a2 * yn + zC;
                    zC = b[3] * xn - a3 * yn + zD;
                    zD = b[4] * xn - a4 * yn + zE;
                    zE = b[5] * xn - a5 * yn + zF;
                    zF = b[6] * xn - a6 * yn;
                    Y[ny++] = yn;
                }
                Z[ofzx++] = zA;
                Z[ofzx++] = zB;
                Z[ofzx++] = zC;
                Z[ofzx++] = zD;
                Z[ofzx++] = zE;
                Z[ofzx++] = zF;
            }
        }  // End of Order 7

        #endregion

        #region Reversed loop, manually unrolled   --------------------------------------------

        /// <summary>Filter: General case - a filter of any order</summary>
        private static void GeneralCalcNR(double[] X, int MX, int NX,
            double[] a, double[] b, int order, double[] Z, double[] Y)
        {
            double xn, yn;
            int i, ny;
            int ofzx = 0;

            // Reverse variant: each column is processed from its last sample to its first, and
            // each output is written at its input's position.
            for (ny = 0; NX-- != 0; ny += MX)	// ptr -> samples in & out
            {
                var opx = ny + MX - 1;
                while (opx >= ny)
                {
                    // Get first X value
                    xn = X[opx];

                    // Calculate new Y & Z (first element)
                    yn = b[0] * xn + Z[ofzx];
                    for (i = 1; i < order; i++)
                    {
                        // More new Z values
                        Z[i - 1] = b[i] * xn + Z[i] - a[i] * yn;
                    }
                    // More new Z values
                    Z[order - 1] = b[order] * xn - a[order] * yn;
                    Y[opx--] = yn;
                }
                // Advance to next channel
                ofzx += order;
            }
        }

        #endregion

        #endregion

        #region Less used, but matrix version of Filter

        /// <summary>Filter IR with matrix input, all normal options- from Matlab</summary>
        public static FilterParams<Complex> Filter(Complex[] b_in, Complex[] a_in, ComplexMatrix X_in, ComplexMatrix Z_in = null, bool reverse = false)
        {
            return FilterInternal(b_in, a_in, X_in, Z_in, reverse);
        }

        private static FilterParams<Complex> FilterInternal(Complex[] b_in, Complex[] a_in, ComplexMatrix X_in, ComplexMatrix Z_in, bool reverse = false)
        {
            if ((b_in == null) || (a_in == null) || (X_in == null))
                throw new ArgumentNullException("b_in, a_in and X_in cannot be null");

            int lenB = b_in.Length, lenA = a_in.Length;

            // filtering condition of simple ratio of polynomials
            if (lenB == 1 && lenA == 1)
            {
                ComplexMatrix yScaled = X_in * (b_in[0] / a_in[0]);
                return new FilterParams<Complex> { Y = yScaled, Z = null };
            }

            int mx = X_in.RowCount, nx = X_in.ColumnCount;

            if (lenB * lenA * mx * nx == 0)
            {
                // an empty array x, or FIR filter
                return new FilterParams<Complex>();
            }

            // Create normalized vectors, so that denominator will start with 1

            // remember: these could be different lengths
            Complex[] b = b_in;
            Complex[] a = a_in;
            bool normalize = ((lenB != lenA) || (a[0] != 1));
            int order = (lenB > lenA ? lenB : lenA) - 1;
            if (normalize)
            {

                if (lenA < lenB)
                {
                    // Make sure a is as long as b
                    a = new Complex[lenB];
                    Array.Copy(a_in, 0, a, 0, a_in.Length);
                }
                else a = CloneArray(a_in);

                if (lenB < lenA)
                {
                    // Make sure b is as long as a
                    b = new Complex[lenA];
                    Array.Copy(b_in, 0, b, 0, b_in.Length);
                }
                else b = CloneArray(b_in);

                if (a_in[0] != 1)
                {
                    Normalize(b, a_in[0]);
                    Normalize(a, a_in[0]);
                }
            }

            // Init vector zi if empty
            Complex[] z = new Complex[order * nx];
            if (Z_in != null) Array.Copy(Z_in.AsColumnMajorArray(), z, z.Length);


            //Y = filter(b,a,Xin);
            bool forward = !reverse;

            var x = X_in.AsColumnMajorArray();
            var y = new Complex[mx * nx];

            if (forward)
            {
                switch (order)
                {
                    case 1:
                        UnrolledCalc2(x, mx, nx, a, b, z.Length != 0 ? z : new Complex[1], y);
                        break;
                    case 2:
                        UnrolledCalc3(x, mx, nx, a, b, z.Length != 0 ? z : new Complex[1], y);
                        break;
                    case 3:
                        UnrolledCalc4(x, mx, nx, a, b, z.Length != 0 ? z : new Complex[1], y);
                        break;
                    case 4:
                        UnrolledCalc5(x, mx, nx, a, b, z.Length != 0 ? z : new Complex[1], y);
                        break;
                    case 5:
                        UnrolledCalc6(x, mx, nx, a, b, z.Length != 0 ? z : new Complex[1], y);
                        break;
                    case 6:
                        UnrolledCalc7(x, mx, nx, a, b, z.Length != 0 ? z : new Complex[1], y);
                        break;
                    default:
                        GeneralCalcN(x, mx, nx, a, b, order, z.Length != 0 ? z : new Complex[1], y);
                        break;
                }
            }
            else
                GeneralCalcNR(x, mx, nx, a, b, order, z.Length != 0 ? z : new Complex[1], y);

            ComplexMatrix Y = CreateMatrix.Dense(mx, nx, y);
            ComplexMatrix Z = z.Length != 0 ? CreateMatrix.Dense(order, nx, z) : null;
            return new FilterParams<Complex> { Y = Y, Z = Z };
        }

        #region Multi-channel Filter IR, types - Utility Routines

        /// <summary>Copy a float array into a complex array</summary>
        private static void CopySingleToDouble(Complex[] Z, float[] Zf, int N)
        {
            int ii;
            for (ii = 0; ii < N; ii++)
                Z[ii] = (Complex)Zf[ii];
        }

        /// <summary>Normalize the numerator and denominator index to start with 0</summary>
        private static void NormalizeBA(Complex[] ba, int nParam)
        {
            Complex denomFirstCoeff = ba[nParam];
            if (denomFirstCoeff == (Complex)0)
            {
                throw new MatlabException("1st element of A cannot be 0.");
            }
            int ii = 0;
            int iend = 2 * nParam;
            while (ii < iend)
                ba[ii++] /= denomFirstCoeff;
        }

        private static void Normalize(Complex[] vect, Complex factor)
        {
            if (factor == (Complex)0)
            {
                throw new MatlabException("Normalization factor cannot be 0.");
            }
            for (int ii = 0; ii < vect.Length; ii++)
                vect[ii] /= factor;
        }

        private static void Normalize(ArraySegment<Complex> vect, Complex factor)
        {
            if (factor == (Complex)0)
            {
                throw new MatlabException("Normalization factor cannot be 0.");
            }
            for (int ii = vect.Offset; ii < vect.Offset + vect.Count; ii++)
                vect.Array[ii] /= factor;
        }
        #endregion

        #region Multi-channel Filter IR, types - Inner Calculation Loops

        #region No Loop Unroll, Arbitrary order -------------------------------------------

        /// <summary>Filter: General case - a filter of any order</summary>
        private static void GeneralCalcN(Complex[] X, int MX, int NX,
            Complex[] a, Complex[] b, int order, Complex[] Z, Complex[] Y)
        {
            Complex xn, yn;
            int i, ny = 0;
            int ofzx = 0;

            while (NX-- != 0)
            {
                var opx = ny + MX;
                while (ny < opx)
                {
                    // Get first X value
                    xn = X[ny];
                    // Calculate new Y & Z (first element)
                    yn = b[0] * xn + Z[ofzx];
                    for (i = 1; i < order; i++)
                    {
                        // More new Z values
                        Z[i - 1] = b[i] * xn + Z[i] - a[i] * yn;
                    }
                    // More new Z values
                    Z[order - 1] = b[order] * xn - a[order] * yn;
                    // Put new Y value into the output data vector
                    Y[ny++] = yn;
                }
                // Advance to next channel
                ofzx += order;
            }
        }

        #endregion

        #region Forwards loop, manually unrolled   --------------------------------------------

        /// <summary>Filter: 2nd order - order of the filter is 2</summary>
        private static void UnrolledCalc2(Complex[] X, int MX, int NX,
            Complex[] a, Complex[] b, Complex[] Z, Complex[] Y)
        {
            Complex xn, yn, z0;
            Complex a1 = a[1];

            int ofzx = 0;
            int ny = 0;

            while (NX-- != 0)
            {
                z0 = Z[ofzx];

                var ly = ny + MX;
                while (ny < ly)
                {
                    xn = X[ny];

                    yn = b[0] * xn + z0;
                    z0 = b[1] * xn - a1 * yn;
                    Y[ny++] = yn;
                }

                Z[ofzx++] = z0;
            }
        }  // End of order 2

        /// <summary>Filter: 3rd order - order of the filter is 3</summary>
        private static void UnrolledCalc3(Complex[] X, int MX, int NX,
            Complex[] a, Complex[] b, Complex[] Z, Complex[] Y)
        {
            Complex xn, yn, zA, zB;
            Complex a1 = a[1];
            Complex a2 = a[2];

            int ny = 0;     // ptr -> samples in & out
            int ofzx = 0;   // ptr -> Z index

            while (NX-- != 0)
            {
                zA = Z[0 + ofzx];
                zB = Z[0 + ofzx + 1];

                var ly = ny + MX;

                while (ny < ly)
                {
                    xn = X[ny];

                    yn = b[0] * xn + zA;
                    zA = b[1] * xn - a1 * yn + zB;
                    zB = b[2] * xn - a2 * yn;
                    Y[ny++] = yn;
                }
                Z[ofzx++] = zA;
                Z[ofzx++] = zB;
            }
        }  // End of order 3

        /// <summary>Filter: 4th order - order of the filter is 4</summary>
        private static void UnrolledCalc4(Complex[] X, int MX, int NX,
            Complex[] a, Complex[] b, Complex[] Z, Complex[] Y)
        {
            Complex xn, yn, zA, zB, zC;
            Complex a1 = a[1];
            Complex a2 = a[2];
            Complex a3 = a[3];

            int ny = 0;		// ptr -> samples in & out
            int ofzx = 0;	// ptr -> Z index

            while (NX-- != 0)
            {
                zA = Z[ofzx];
                zB = Z[0 + ofzx + 1];
                zC = Z[0 + ofzx + 2];

                var ly = ny + MX;

                while (ny < ly)
                {
                    xn = X[ny];

                    yn = b[0] * xn + zA;
                    zA = b[1] * xn - a1 * yn + zB;
                    zB = b[2] * xn - a2 * yn + zC;
                    zC = b[3] * xn - a3 * yn;
                    Y[ny++] = yn;
                }
                Z[ofzx++] = zA;
                Z[ofzx++] = zB;
                Z[ofzx++] = zC;
            }
        }  // End of order 4

        /// <summary>Filter: 5th order - order of the filter is 5</summary>
        private static void UnrolledCalc5(Complex[] X, int MX, int NX,
            Complex[] a, Complex[] b, Complex[] Z, Complex[] Y)
        {
            Complex xn, yn, zA, zB, zC, zD;
            Complex a1 = a[1];
            Complex a2 = a[2];
            Complex a3 = a[3];
            Complex a4 = a[4];

            int ny = 0;		// ptr -> samples in & out
            int ofzx = 0;	// ptr -> Z index

            while (NX-- != 0)
            {
                zA = Z[ofzx];
                zB = Z[0 + ofzx + 1];
                zC = Z[0 + ofzx + 2];
                zD = Z[0 + ofzx + 3];

                var ly = ny + MX;

                while (ny < ly)
                {
                    xn = X[ny];

                    yn = b[0] * xn + zA;
                    zA = b[1] * xn - a1 * yn + zB;
                    zB = b[2] * xn - a2 * yn + zC;
                    zC = b[3] * xn - a3 * yn + zD;
                    zD = b[4] * xn - a4 * yn;
                    Y[ny++] = yn;
                }
                Z[ofzx++] = zA;
                Z[ofzx++] = zB;
                Z[ofzx++] = zC;
                Z[ofzx++] = zD;
            }

        }  // End of order 5

        /// <summary>Filter: 6th order - order of the filter is 6</summary>
        private static void UnrolledCalc6(Complex[] X, int MX, int NX,
            Complex[] a, Complex[] b, Complex[] Z, Complex[] Y)
        {
            Complex xn, yn, zA, zB, zC, zD, zE;
            Complex a1 = a[1];
            Complex a2 = a[2];
            Complex a3 = a[3];
            Complex a4 = a[4];
            Complex a5 = a[5];

            int ny = 0;		// ptr -> samples in & out
            int ofzx = 0;	// ptr -> Z index

            while (NX-- != 0)
            {
                zA = Z[ofzx];
                zB = Z[0 + ofzx + 1];
                zC = Z[0 + ofzx + 2];
                zD = Z[0 + ofzx + 3];
                zE = Z[0 + ofzx + 4];

                var ly = ny + MX;

                while (ny < ly)
                {
                    xn = X[ny];

                    yn = b[0] * xn + zA;
                    zA = b[1] * xn - a1 * yn + zB;
                    zB = b[2] * xn - a2 * yn + zC;
                    zC = b[3] * xn - a3 * yn + zD;
                    zD = b[4] * xn - a4 * yn + zE;
                    zE = b[5] * xn - a5 * yn;
                    Y[ny++] = yn;
                }
                Z[ofzx++] = zA;
                Z[ofzx++] = zB;
                Z[ofzx++] = zC;
                Z[ofzx++] = zD;
                Z[ofzx++] = zE;
            }
        }  // End of order 6

        /// <summary>Filter: 7th order - order of the filter is 7</summary>
        private static void UnrolledCalc7(Complex[] X, int MX, int NX,
            Complex[] a, Complex[] b, Complex[] Z, Complex[] Y)
        {
            Complex xn, yn, zA, zB, zC, zD, zE, zF;
            Complex a1 = a[1];
            Complex a2 = a[2];
            Complex a3 = a[3];
            Complex a4 = a[4];
            Complex a5 = a[5];
            Complex a6 = a[6];

            int ny = 0;		// ptr -> samples in & out
            int ofzx = 0;	// ptr -> Z index

            while (NX-- != 0)
            {
                zA = Z[ofzx];
                zB = Z[0 + ofzx + 1];
                zC = Z[0 + ofzx + 2];
                zD = Z[0 + ofzx + 3];
                zE = Z[0 + ofzx + 4];
                zF = Z[0 + ofzx + 5];

                var ly = ny + MX;

                while (ny < ly)
                {
                    xn = X[ny];

                    yn = b[0] * xn + zA;
                    zA = b[1] * xn - a1 * yn + zB;
                    zB = b[2] * xn - a2 * yn + zC;
                    zC = b[3] * xn - a3 * yn + zD;
                    zD = b[4] * xn - a4 * yn + zE;
                    zE = b[5] * xn - a5 * yn + zF;
                    zF = b[6] * xn - a6 * yn;
                    Y[ny++] = yn;
                }
                Z[ofzx++] = zA;
                Z[ofzx++] = zB;
                Z[ofzx++] = zC;
                Z[ofzx++] = zD;
                Z[ofzx++] = zE;
                Z[ofzx++] = zF;
            }
        }  // End of order 7

        #endregion

        #region Reversed loop, manually unrolled   --------------------------------------------

        /// <summary>Filter: General case - a filter of any order</summary>
        private static void GeneralCalcNR(Complex[] X, int MX, int NX,
            Complex[] a, Complex[] b, int order, Complex[] Z, Complex[] Y)
        {
            Complex xn, yn;
            int i, ny;
            int ofzx = 0;

            for (ny = 0; NX-- != 0; ny += MX)
            {
                var opx = ny + MX - 1;
                while (opx >= ny)
                {
                    xn = X[opx];

                    // Calculate new Y & Z (first element)
                    yn = b[0] * xn + Z[ofzx];
                    for (i = 1; i < order; i++)
                    {
                        // More new Z values
                        Z[i - 1] = b[i] * xn + Z[i] - a[i] * yn;
                    }
                    // More new Z values
                    Z[order - 1] = b[order] * xn - a[order] * yn;
                    Y[opx--] = yn;
                }

                // Advance to next channel
                ofzx += order;
            }
        }

        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Find indices of all non-zero elements.
        /// </summary>
        /// <param name="input">Collection to be searched.</param>
        /// <returns>Integer array of indices of all non-zero elements.</returns>
        public static int[] Find(double[] input)
        {
            int[] r = new int[input.Length];
            int j = 0;
            for (int i = 0; i < input.Length; i++)
            {
                // Exact comparison with zero: tiny nonzero values count as hits. The result is
                // shrunk to the number of hits and is empty when there are none.
                if (input[i] != 0) r[j++] = i;
            }
            if (j < r.Length) Array.Resize(ref r, j);
            return r;
        }

        /// <summary>
        /// Find indices of the search items in the collection.
        /// </summary>
        /// <param name="input">Collection of items to look</param>
        /// <param name="criteria">Predicate function to search with.</param>
        /// <returns>Integer array matching the search criteria.</returns>
        public static int[] Find(double[] input, Func<double, bool> criteria)
        {
            int[] r = new int[input.Length];
            int j = 0;
            for (int i = 0; i < input.Length; i++)
            {
                if (criteria(input[i])) r[j++] = i;
            }
            if (j < r.Length) Array.Resize(ref r, j);
            return r;
        }

        /// <summary>
        /// Find indices of the search items in the collection.
        /// </summary>
        /// <param name="input">Collection of items to look</param>
        /// <param name="criteria">Predicate function to search with.</param>
        /// <param name="maxitems">Maximum items to search for.</param>
        /// <returns></returns>
        public static int[] Find(double[] input, Func<double, bool> criteria, int maxitems)
        {
            int[] r = new int[input.Length];
            int j = 0;
            for (int i = 0; i < input.Length; i++)
            {
                if (criteria(input[i]))
                {
                    r[j++] = i;
                    // The count is checked only after a hit is stored, so maxitems ≤ 0 still
                    // returns the first match.
                    if (--maxitems <= 0) break;
                }
            }
            if (j < r.Length) Array.Resize(ref r, j);
            return r;
        }

        /// <summary>
        /// Find the index of the first element that matches the criteria. Returns null if none found.
        /// </summary>
        /// <param name="input">An array of elements.</param>
        /// <param name="criteria">Search criteria</param>
        /// <returns></returns>
        public static int? FindFirst(double[] input, Func<double, bool> criteria)
        {
            for (int i = 0; i < input.Length; i++)
            {
                if (criteria(input[i])) return i;
            }
            return null;
        }

        /// <summary>
        /// Find the index of the first element that matches the criteria. Returns null if none found.
        /// </summary>
        /// <param name="input">An array of elements.</param>
        /// <param name="criteria">Search criteria.</param>
        /// <returns></returns>
        public static int? FindFirst(IEnumerable<double> input, Func<double, bool> criteria)
        {
            int index = 0;
            foreach (double item in input)
            {
                if (criteria(item)) return index;
                index++;
            }
            return null;
        }

        #region CloneArray functions

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int[] CloneArray(int[] array)
        {
            var returnArray = new int[array.Length];
            Buffer.BlockCopy(array, 0, returnArray, 0, array.Length * sizeof(int));
            return returnArray;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double[] CloneArray(double[] array)
        {
            var returnArray = new double[array.Length];
            // Buffer.BlockCopy works on primitive element types only, so Complex uses Array.Copy
            // instead.
            Buffer.BlockCopy(array, 0, returnArray, 0, array.Length * sizeof(double));
            return returnArray;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Complex[] CloneArray(Complex[] array)
        {
            var returnArray = new Complex[array.Length];
            Array.Copy(array, returnArray, array.Length);
            return returnArray;
        }

        #endregion

        /// <summary>
        /// Resize an array to newLength, padding with zeros.
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="newLength"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double[] Resize(double[] arr, int newLength)
        {
            // Truncates the array when it is shorter than before, and pads with zeros when it is
            // longer.
            int minLength = Math.Min(arr.Length, newLength);
            double[] destinationArray = new double[newLength];
            Array.Copy(arr, destinationArray, minLength);
            return destinationArray;
        }



        /// <summary>
        /// Hankel matrix
        /// </summary>
        /// <param name="c">First column of the matrix.</param>
        /// <param name="r">Last row of the matrix.</param>
        /// <returns></returns>
        public static DoubleMatrix Hankel(double[] c, double[] r)
        {
            int m1 = c.Length;
            if (c[m1 - 1] != r[0])
                throw new ArgumentException("c[last] must match r[first]");
            int m2 = r.Length;
            List<List<double>> list = new List<List<double>>(m1);
            for (int j = 0; j < c.Length; j++)
            {
                List<double> objList = new List<double>(m2);
                for (int n = j; n < Math.Min(m1, j + m2); n++)
                {
                    objList.Add(c[n]);
                }
                for (int k = 1; k <= j + m2 - m1; k++)
                {
                    objList.Add(r[k]);
                }
                list.Add(objList);
            }
            return CreateMatrix.DenseOfRows(list);
        }

        /// <summary>
        /// Returns the Hankel Matrix from the input.
        /// </summary>
        /// <param name="c">First Column of the matrix. Exlcuding last number.</param>
        /// <param name="r">First Row of the matrix.</param>
        /// <returns></returns>
        public static DoubleMatrix Hankel(ArraySegment<double> c, ArraySegment<double> r)
        {
            int m1 = c.Count;
            if (c.Get(m1 - 1) != r.Get(0))
                throw new ArgumentException("c[last] must match r[first]");
            int m2 = r.Count;

            // Joins c with r minus its first element, which must equal c's last element. Column i
            // is then input[i .. i+m1-1], stored column-major as an m1 × m2 matrix. For example, c
            // = [1, 2, 3] and r = [3, 4] give columns [1, 2, 3] and [2, 3, 4].
            double[] input = new double[m2 + m1 - 1];
            for (int i = 0; i < m1; i++)
            {
                input[i] = c.Get(i);
            }
            for (int i = 1; i < m2; i++)
            {
                input[i + m1 - 1] = r.Get(i);
            }

            double[] ans = new double[m2 * m1];
            int ans_count = 0;
            for (int i = 0; i < m2; i++)
            {
                for (int j = i; j < i + m1; j++)
                {
                    ans[ans_count++] = input[j];
                }
            }
            return CreateMatrix.Dense(m1, m2, ans);
        }

        /// <summary>
        /// Matrix
        /// </summary>
        /// <param name="input">A collection in column major order.</param>
        /// <param name="from">Inclusive begin</param>
        /// <param name="mid">Exclusive mid</param>
        /// <param name="to">Inclusive end</param>
        /// <returns></returns>
        public static DoubleMatrix Hankel(double[] input, int from, int mid, int to)
        {
            // Builds a matrix with mid - from rows and to - mid + 1 columns; column i reads
            // input[i .. i+m1-1]. The last column reads up to input[to - 1], so `to` may equal
            // input.Length. For example, MPencil with N = 10 and L = 3 gets a 7×4 matrix.
            int m1 = mid - from;
            int m2 = to - mid + 1;
            double[] ans = new double[m2 * m1];
            int ans_count = 0;
            for (int i = 0; i < m2; i++)
            {
                for (int j = i; j < i + m1; j++)
                {
                    ans[ans_count++] = input[j];
                }
            }

            return CreateMatrix.Dense(m1, m2, ans);
        }

        /// <summary>
        /// Square Ones Matrix
        /// </summary>
        /// <param name="n">Size</param>
        /// <returns></returns>
        public Matrix<double> Ones(int n)
        {
            return CreateMatrix.Dense(n, n, 1.0);
        }

        /// <summary>
        /// Ones Matrix
        /// </summary>
        /// <param name="m">Rows</param>
        /// <param name="n">Columns</param>
        /// <returns></returns>
        public Matrix<double> Ones(int m, int n)
        {
            return CreateMatrix.Dense(m, n, 1.0);
        }

        /// <summary>
        /// Ones Matrix
        /// </summary>
        /// <param name="mat">Matrix used for size sizing.</param>
        /// <returns></returns>
        public Matrix<double> Ones(Matrix<double> mat)
        {
            return CreateMatrix.Dense(mat.RowCount, mat.ColumnCount, 1.0);
        }

        /// <summary>
        /// Computes vector whose elements are coefficients of characteristic polynomial, given vector of roots.
        /// </summary>
        /// <param name="x">Collection of roots.</param>
        public static Complex[] Poly(ComplexMatrix x)
        {
            if (x.RowCount == x.ColumnCount)
            {
                // For a square matrix, the characteristic polynomial is built from its
                // eigenvalues.
                return Poly(x.Evd().EigenValues.AsArray());
            }
            if (x.RowCount == 1 || x.ColumnCount == 1)
            {
                return Poly(x.AsColumnMajorArray());
            }

            throw new ArgumentException("Poly can only work with vectors or square matrices");
        }

        /// <summary>
        /// Computes vector whose elements are coefficients of characteristic polynomial, given vector of roots.
        /// </summary>
        /// <param name="x">Collection of roots.</param>
        public static Complex[] Poly(Complex[] x)
        {
            // Infinite roots are dropped, so the polynomial degree is the number of finite roots.
            if (x.Any(val => double.IsInfinity(val.Magnitude)))
            {
                x = x.Where(val => !double.IsInfinity(val.Magnitude)).ToArray();
            }

            Complex[] poly = new Complex[x.Length + 1];
            poly[0] = 1;
            for (int i = 0; i < x.Length; i++)
            {
                // Multiplies the running product by (z - x[i]). j runs downward so each step reads
                // poly[j-1] before it changes. For example, roots [1, 2] give [1, -3, 2].
                for (int j = i + 1; j >= 1; j--)
                {
                    poly[j] -= x[i] * poly[j - 1];
                }
            }

            IEnumerable<Complex> posImaginaryNumbers = x.Where(val => val.Imaginary > 0);
            IEnumerable<Complex> negativeImaginaryConjugate = x.Where(val => val.Imaginary < 0).Select(Complex.Conjugate);
            // When the positive-imaginary roots equal the conjugates of the negative-imaginary
            // ones, in the same order, the coefficients are taken as real and the leftover
            // imaginary round-off is dropped.
            if (posImaginaryNumbers.SequenceEqual(negativeImaginaryConjugate))
            {
                for (int i = 1; i < poly.Length; i++)
                {
                    poly[i] = poly[i].Real;
                }
            }

            return poly;
        }

        /// <summary>
        /// Computes vector whose elements are coefficients of characteristic polynomial, given vector of roots.
        /// </summary>
        /// <param name="x">Collection of roots.</param>
        public static IList<Complex> Poly(IList<Complex> x)
        {
            if (x.Any(val => double.IsInfinity(val.Magnitude)))
            {
                x = x.Where(val => !double.IsInfinity(val.Magnitude)).ToArray();
            }

            Complex[] poly = new Complex[x.Count + 1];
            poly[0] = 1;
            for (int i = 0; i < x.Count; i++)
            {
                for (int j = i + 1; j >= 1; j--)
                {
                    poly[j] -= x[i] * poly[j - 1];
                }
            }

            IEnumerable<Complex> posImaginaryNumbers = x.Where(val => val.Imaginary > 0);
            IEnumerable<Complex> negativeImaginaryConjugate = x.Where(val => val.Imaginary < 0).Select(Complex.Conjugate);
            if (posImaginaryNumbers.SequenceEqual(negativeImaginaryConjugate))
            {
                for (int i = 1; i < poly.Length; i++)
                {
                    poly[i] = poly[i].Real;
                }
            }

            return poly;
        }

        /// <summary>
        /// Computes vector whose elements are coefficients of characteristic polynomial, given vector of roots.
        /// </summary>
        /// <param name="x">Collection of roots.</param>
        public static double[] Poly(double[] x)
        {
            if (x.Any(val => double.IsInfinity(val)))
            {
                x = x.Where(val => !double.IsInfinity(val)).ToArray();
            }

            double[] poly = new double[x.Length + 1];
            poly[0] = 1;
            for (int i = 0; i < x.Length; i++)
            {
                for (int j = i + 1; j >= 1; j--)
                {
                    poly[j] -= x[i] * poly[j - 1];
                }
            }

            return poly;
        }

        /// <summary>
        /// Computes vector whose elements are coefficients of characteristic polynomial, given vector of roots.
        /// </summary>
        /// <param name="x">Collection of roots.</param>
        public static IList<double> Poly(IList<double> x)
        {
            if (x.Any(val => double.IsInfinity(val)))
            {
                x = x.Where(val => !double.IsInfinity(val)).ToArray();
            }

            double[] poly = new double[x.Count + 1];
            poly[0] = 1;
            for (int i = 0; i < x.Count; i++)
            {
                for (int j = i + 1; j >= 1; j--)
                {
                    poly[j] -= x[i] * poly[j - 1];
                }
            }

            return poly;
        }

        /// <summary>
        /// Returns value of a polynomial for a specified value; assuming that the poly colleciton is size m+1.
        /// Use when the polynomial can have complex roots.
        /// </summary>
        /// <param name="p">the polynomial.</param>
        /// <param name="x">the value to compute the polynomial evaluated at x.</param>
        public static Complex PolyVal(Complex[] p, Complex x)
        {
            // This is Horner's rule through a one-pole filter, y[n] = p[n] + x·y[n-1]; the last
            // output is p(x). p[0] is the highest power. For example, p = [1, 2, 3] and x = 2 give
            // 1, 4, 11.
            Complex[] b = { 1 };
            Complex[] a = { 1, -x };
            return Filter(b, a, CreateMatrix.Dense(p.Length, 1, p)).Y.AsColumnMajorArray()[p.Length - 1];
        }

        /// <summary>
        /// Filter to remove only the denominator portion of the series.
        /// Implements the above paper's denominator fitting solution.
        /// </summary>
        /// <param name="h"></param>
        /// <param name="numOrder">Defined as the numOrder+1: diff between numOrder and denOrder must be less than 1.</param>
        /// <param name="denOrder"></param>
        public static TfParams Prony(double[] h, int numOrder, int denOrder)
        {
            int n = h.Length - 1;
            int m = numOrder;
            int k = denOrder;

            // if not enough points to fit numerator, bump up n
            if (n <= Math.Max(m, k))
            {
                // When the data is too short, it is zero-padded so that there are more samples
                // than either order.
                n = Math.Max(m, k) + 1;
                Array.Resize(ref h, n + 1);
                for (int i = n; i < h.Length; i++)
                {
                    h[i] = 0;
                }
            }
            else
            {
                h = CloneArray(h);
            }

            double ch0 = h[0];
            double[] ch = new double[n + 1];

            ch[0] = ch0;

            // first create the full Toeplitz data matrix
            DoubleMatrix toeplitz = Toeplitz(h, ch);

            // if too many points are passed into filter, lop off extra points
            if (n > k)
            {
                toeplitz = toeplitz.SubMatrix(0, n + 1, 0, k + 1);
            }

            // Create the data matrices
            DoubleMatrix X = toeplitz.SubMatrix(0, m + 1, 0, k + 1);
            DoubleMatrix Y = toeplitz.SubMatrix(m + 1, n - m, 0, 1);

            // Solve XA = Y -- find the coefficients A that best fit the data
            //  A would be the coefficients matrix [a0,a1,a2,ak]
            DoubleMatrix A = (-toeplitz.SubMatrix(m + 1, n - m, 1, k).Solve(Y)).Transpose().InsertColumn(0, CreateVector.DenseOfArray(new[] { 1.0 }));

            // Set the numerator terms
            DoubleMatrix B = A * X.Transpose();

            return new TfParams { b = B.AsColumnMajorArray(), a = A.AsColumnMajorArray() };
        }

        /// <summary>
        /// Transfer function coefficients, result of Prony.
        /// </summary>
        public class TfParams
        {
            /// <summary>Numerator coefficients.</summary>
            public double[] b;
            /// <summary>Denominator coefficients.</summary>
            public double[] a;
        }

        /// <summary>
        /// ResidueParams structure corresponding to Matlab ResidueZ result. 
        /// </summary>
        public class ResidueParams
        {
            /// <summary>Residues.</summary>
            public Complex[] R;

            /// <summary>Poles.</summary>
            public Complex[] P;

            /// <summary>Direct terms.</summary>
            public double[] K;
        }

        /// <summary>
        /// Matlab - residuez
        /// http://www.rfmw.em.keysight.com/rfcomblog/wp-content/uploads/2013/05/Residue-Function-Post-2x1.pdf
        /// B(z)/A(z) = [r(1)/(1-p(1)*z^-1)]+...+[r(n)/(1-p(n)*z^-1)]+k(1)+k(2)*z^-1+...+k(M-N+1)*z^-(M-N)
        /// </summary>
        /// <param name="b"></param>
        /// <param name="a"></param>
        /// <returns></returns>
        public static ResidueParams ResidueZ(double[] b, double[] a)
        {

            if (a[0] == 0)
            {
                throw new ArgumentException("a[0] cannot be zero");
            }

            // b and a are divided in place by a[0], so the caller's arrays are changed. a is
            // normalised last because its own a[0] is the divisor.
            Normalize(b, a[0]);
            Normalize(a, a[0]);

            if (a.Length == 1)
            {
                return new ResidueParams { K = b };
            }

            int N = a.Length - 1;
            Complex[] p = new Complex[N];
            // r starts as the same array as p. p is replaced by the result of Roots below, so r
            // ends up as a separate length-N buffer that receives the residues.
            Complex[] r = p;

            // poly division
            int rows = Math.Max(0, b.Length - N);
            double[] k = null;
            if (rows > 0)
            {
                // The arrays are flipped so that Deconv divides in descending powers of z^-1. The
                // quotient becomes the direct terms k, and the remainder, with its leading rows
                // removed, becomes the proper numerator.
                DeconvParams deconvRes = Deconv(FlipLR(b), FlipLR(a));
                k = FlipLR(deconvRes.Q);
                b = FlipLR(deconvRes.R);

                Array.Resize(ref b, b.Length - rows);
            }

            p = Roots(a);

            int MAPowOrder = N;
            int MAOrder = 1;
            // This is a unit impulse of length N+1. Filtering it through b/a gives the first N+1
            // samples of the impulse response, which the residue terms must reproduce.
            double[] taps = new double[MAPowOrder + MAOrder];
            taps[0] = 1;

            ComplexMatrix v_xdt = Filter(b, a, CreateMatrix.Dense(taps.Length, 1, taps)).Y.Map(i => (Complex)i, Zeros.AllowSkip);

            // The poles are grouped so that repeated poles sit next to each other, largest
            // magnitude first. p is then permuted into that order, so the index i below follows
            // the grouped order.
            MPolesResult mPoles = MPoles(p, reorder: true);

            p = SelectIndices(p, mPoles.Idx);

            List<Complex[]> Vpk = new List<Complex[]>();

            Complex[] cneg1 = { 1 };
            Complex[] cneg2 = { 1, 0 };

            Complex[] ivd = new Complex[taps.Length];
            ivd[0] = 1;

            for (int i = 0; i < N; i++)
            {
                cneg2[1] = -p[i];

                // For the second and later members of a repeated pole, the previous column is
                // filtered again by 1/(1 - p z^-1). This builds the responses of higher powers of
                // the same factor.
                Complex[] input = (mPoles.Mults[i] > 1) ? Vpk.Last() : ivd;

                FilterParams<Complex> vpkRes = Filter(cneg1, cneg2, CreateMatrix.Dense(taps.Length, 1, input));
                Vpk.Add(vpkRes.Y.AsColumnMajorArray());

            }
            bool[] jdone = new bool[N];
            Complex[] lof = b.Select(val => (Complex)val).Reverse().ToArray();
            for (int i = 0; i < N; i++)
            {
                // A closed-form residue is used only for the last member of each group, or for any
                // pole whose next entry starts a new group. The formula divides the numerator by
                // the product of the other poles' factors, evaluated at 1/p.
                if (i == N - 1 || mPoles.Mults[i + 1] == 1)
                {
                    // The root list holds the poles before this pole's group plus all the poles
                    // after it, so only this group's own factors are left out.
                    int k2 = Math.Max(0, i + 1 - mPoles.Mults[i]) + (N - i - 1);
                    Complex[] root_list = new Complex[k2];
                    int num_count = 0;

                    for (int k1 = 0; k1 < (i + 1 - mPoles.Mults[i]); k1++)
                    {
                        root_list[num_count++] = p[k1];
                    }
                    for (int k1 = i + 1; k1 < N; k1++)
                    {
                        root_list[num_count++] = p[k1];
                    }

                    Complex[] polyCoeffs = FlipLR(Poly(root_list));

                    r[i] = PolyVal(lof, 1 / p[i]) / PolyVal(polyCoeffs, 1 / p[i]);
                    jdone[i] = true;
                }
            }

            List<Complex[]> done;
            if (jdone.Any())
            {
                done = Vpk.Where((c, idx) => jdone[idx]).ToList();
                // Columns are built column-major from the impulse responses of the finished poles,
                // each of length N + 1.
                ComplexMatrix d_done = CreateMatrix.DenseOfColumnMajor(done[0].Length, done.Count, done.SelectMany(c => c));
                Complex[] r_done = r.Where((c, idx) => jdone[idx]).ToArray();
                ComplexMatrix d_r_done = CreateMatrix.Dense(r_done.Length, 1, r_done);
                ComplexMatrix temp = d_done * d_r_done;
                // Removes the part of the impulse response already explained by the closed-form
                // residues. What is left is fitted to the remaining columns.
                v_xdt -= temp;
            }
            else
            {
                done = new List<Complex[]>(0);
            }



            if ((N - done.Count) > 0)
            {
                List<Complex[]> notdone = Vpk.Where((c, idx) => !jdone[idx]).ToList();
                ComplexMatrix d_notdone = CreateMatrix.DenseOfColumnMajor(notdone[0].Length, notdone.Count, notdone.SelectMany(c => c));
                // The residues of the other members of repeated groups come from a least-squares
                // fit of their columns to the leftover response, using the pseudo-inverse.
                Complex[] notdone_pik = (d_notdone.PseudoInverse() * v_xdt).AsColumnMajorArray();
                int id = 0;
                for (int i = 0; i < jdone.Length; i++)
                {
                    if (!jdone[i])
                    {
                        r[i] = notdone_pik[id++];
                    }
                }
            }

            return new ResidueParams() { K = k, R = r, P = p };
        }

        /// <summary>
        /// Select specific indices' values from the collection
        /// </summary>
        private static T[] SelectIndices<T>(T[] src, int[] indices)
        {
            T[] ans = new T[indices.Length];
            for (int i = 0; i < indices.Length; i++)
                ans[i] = src[indices[i]];
            return ans;
        }

        /// <summary>
        /// Groups repeated poles and returns their multiplicities and the indices of the grouped order.
        /// </summary>
        /// <param name="p">Vector of roots</param>
        /// <param name="mpoles_tol">Tolerance value, as specified in the literature.</param>
        /// <param name="reorder">Boolean to use to find the first element by reordering.</param>
        /// <returns></returns>
        public static MPolesResult MPoles(Complex[] p, double mpoles_tol = 1e-3, bool reorder = true)
        {
            // Import reordered pol vector data.
            List<Tuple<Complex, int>> comb = null;
            if (reorder)
            {
                // Sorting by negative magnitude puts the largest poles first, so each group is led
                // by its largest member. The original positions are kept in Second.
                comb = p.Select((c, idx) => Tuple.Create(c, idx)).OrderBy(t => -t.First.Magnitude).ToList();
            }
            else
            {
                comb = p.Select((c, idx) => Tuple.Create(c, idx)).ToList();
            }

            int[] mults = new int[p.Length];
            int[] Idx = new int[p.Length];

            // mults and current unique root
            List<Tuple<Complex, int>> list = new List<Tuple<Complex, int>>(comb.Count);
            int count = 0;

            //Process reordered pol vector data.
            while (comb.Count > 0)
            {
                Complex tmp = comb[0].First;
                int j = 1;
                mults[count] = 1;
                Idx[count] = comb[0].Second;
                ++count;
                double diff_tol = mpoles_tol;
                if (tmp != 0)
                    diff_tol *= tmp.Magnitude;

                // Loop through sorted p vector data.
                // Find complex p pairs within tolerance and tally number of
                // occurrences and reduce vector size for next iteration of loop.
                for (int i = 1; i < comb.Count; i++)
                {
                    // The tolerance is relative to the group leader's magnitude: 1e-3·|p|. For a
                    // leader at zero it is an absolute 1e-3. Poles inside it get running counts 1,
                    // 2, 3…, and the rest are carried into the next pass.
                    if ((comb[i].First - tmp).Magnitude < diff_tol)
                    {
                        ++j;
                        mults[count] = j;
                        Idx[count] = comb[i].Second;
                        ++count;
                    }
                    else
                    {
                        list.Add(comb[i]);
                    }
                }
                // The two lists are swapped so that the leftovers become the next pass's input and
                // the old list is reused after being cleared. Each pass removes at least the
                // leader, so the loop ends.
                List<Tuple<Complex, int>> temppol = list;
                list = comb;
                comb = temppol;
                list.Clear();
            }

            return new MPolesResult { Mults = mults, Idx = Idx };
        }

        private static int ReverseSortComplex(Complex a, Complex b)
        {
            double abs1 = a.Magnitude;
            double abs2 = b.Magnitude;
            if (abs1 > abs2)
                return 1;
            if (abs1 < abs2)
                return -1;
            return 0;
        }

        /// <summary>
        /// MPoles result.
        /// </summary>
        public class MPolesResult
        {
            /// <summary>Multiples.</summary>
            public int[] Mults;
            /// <summary>Indices of the poles in grouped order.</summary>
            public int[] Idx;
        }

        /// <summary>
        /// Helper function used by Residue function.
        /// </summary>
        public static double[] FlipLR(double[] input)
        {
            var output = new double[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                output[i] = input[input.Length - i - 1];
            }

            return output;
        }

        /// <summary>
        /// Helper function used by Residue function.
        /// </summary>
        public static IList<double> FlipLR(IList<double> input)
        {
            var output = new double[input.Count];
            for (int i = 0; i < input.Count; i++)
            {
                output[i] = input[input.Count - i - 1];
            }

            return output;
        }

        /// <summary>
        /// Helper function used by Residue function.
        /// </summary>
        public static Complex[] FlipLR(Complex[] input)
        {
            var output = new Complex[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                output[i] = input[input.Length - i - 1];
            }

            return output;
        }

        /// <summary>
        /// Helper function used by Residue function.
        /// </summary>
        public static IList<Complex> FlipLR(IList<Complex> input)
        {
            var output = new Complex[input.Count];
            for (int i = 0; i < input.Count; i++)
            {
                output[i] = input[input.Count - i - 1];
            }

            return output;
        }

        private static uint NextPowerOf2(uint n)
        {
            if (n == 0) return 1;

            // Decrementing first and then spreading the highest bit to all lower bits rounds up to
            // a power of two. An exact power stays the same, for example 8 → 8 and 5 → 8. 0 gives
            // 1, and inputs above 2^31 wrap to 0.
            n--;
            n |= n >> 1;
            n |= n >> 2;
            n |= n >> 4;
            n |= n >> 8;
            n |= n >> 16;
            n++;

            return n;
        }

        /// <summary>
        /// Find the roots of the polynomial whose coefficients are represented in c.
        /// Assuming that the first number has the highest power, then subsequent terms are sorted in ascending powers.
        /// For example: c=[1 2 4 5] => c[0]*x^3 + c[1] * x^2 + c[2] * x + c[3]
        /// </summary>
        /// <param name="c">An array of numbers</param>
        /// <returns>The roots.</returns>
        public static Complex[] Roots(double[] c)
        {
            // Strip leading (and trailing) zeros. 
            int mStart = 0, mEnd = 0;

            for (int mm = 0; mm < c.Length; mm++)
            {
                if (c[mm] != 0) break;
                mStart++;
            }
            // If c is a vector of all zeros, make r empty.
            if (mStart == c.Length) return new Complex[0];

            // Trailing zeros count as roots at zero. They are not sent to the eigen solver; the
            // first mEnd entries of the result are left at their default of zero.
            for (int mm = c.Length - 1; mm > mStart; mm--)
            {
                if (c[mm] != 0) break;
                mEnd++;
            }


            int npts = c.Length;
            int n = npts - mEnd - 1; // last index of non-zero

            //Create working local copy.
            double[] coefCopy = new double[n - mStart];

            // Copies the coefficients after the leading one, divided by it, so the polynomial
            // becomes monic. For example, [2, -6, 4] becomes [-3, 2].
            CopyNormalized(c, mStart + 1, coefCopy, 0, n - mStart, c[mStart]);


            mStart++; // offset to go over while clause.
            // A normalised coefficient becomes infinite when the leading coefficient is too small
            // relative to the rest. That leading term is dropped and normalisation is redone with
            // the next coefficient. The loop ends when every normalised value is finite, or
            // returns empty when no leading term is left.
            var firstN = FindFirst(coefCopy, IsTooLarge);
            while (firstN.HasValue)
            {
                mStart += firstN.Value;
                if (mStart >= n)
                {
                    // If removing leading values leaves only
                    // one value, return empty array
                    return new Complex[0];
                }

                CopyNormalized(c, mStart + 1, coefCopy, 0, n - mStart, c[mStart]);

                firstN = FindFirst(new ArraySegment<double>(coefCopy, 0, n - mStart), IsTooLarge);
                mStart++;
            }

            // Find eigen values of the companion matrix
            npts = n - mStart + 1;

            // When only trailing zeros are left to account for, the result holds just mEnd roots
            // at zero.
            if (npts == 0) return new Complex[mEnd];

            var a = Diag(1, npts - 1, -1);

            // Math.NET returns its own storage array for a dense matrix here, so these writes
            // change the matrix itself. Index jj * npts is row 0, column jj in column-major order.
            var temp = a.AsColumnMajorArray();
            for (int jj = 0; jj < npts; jj++)
            {
                temp[jj * npts] = -coefCopy[jj];
            }

            // The companion matrix has ones on the subdiagonal and the negated normalised
            // coefficients in row 0, so its eigenvalues are the polynomial roots. For example, c =
            // [1, -3, 2] gives [[3, -2], [1, 0]], whose eigenvalues are 1 and 2.
            var eig = a.Evd(Symmetricity.Asymmetric).EigenValues;
            Complex[] r = new Complex[mEnd + eig.Count];

            for (int jj = 0; jj < eig.Count; jj++)
            {
                r[jj + mEnd] = eig[jj];

            }

            return r;
        }

        private static void CopyNormalized(double[] src, int srcOffset, double[] dest, int destOffset, int count, double factor)
        {
            for (int i = 0; i < count; i++) dest[destOffset + i] = src[srcOffset + i] / factor;
        }

        /// <summary>
        /// Move an ArraySegment view without creating a new array.
        /// </summary>
        /// <param name="segment">ArraySegment to move the view on.</param>
        /// <param name="offset">Integer number of elements to move. The number should be within count of the segment.</param>
        /// <returns>A new ArraySegment view.</returns>
        private static ArraySegment<double> MoveSegment(ArraySegment<double> segment, int offset)
        {
            offset = Math.Min(offset, segment.Count);
            var newCount = segment.Count - offset;
            return new ArraySegment<double>(segment.Array, offset, newCount);
        }

        private static bool IsTooLarge(double val)
        {
            return double.IsInfinity(val);
        }

        #region Toeplitz Function

        /// <summary>
        /// Create a Toeplitz matrix with a column and a row.
        /// </summary>
        /// <param name="col">Column to use for Toeplitz.</param>
        /// <param name="row">Row to append on the right side.</param>
        /// <returns></returns>
        public static DoubleMatrix Toeplitz(double[] col, List<double> row)
        {
            int ncols = col.Length;
            int nrows = row.Count;
            List<List<double>> data = new List<List<double>>(ncols);

            data.Add(row.ToList());

            // Each row is the previous row shifted right by one, with col[i] inserted at the
            // front. The row count equals col's length and the column count equals row's length.
            // For example, col [1, 2, 3] and row [1, 4] give [[1, 4], [2, 1], [3, 2]].
            for (int i = 1; i < ncols; i++)
            {
                List<double> list = new List<double>(nrows);
                list.Add(col[i]);
                list.AddRange(data.Last().Take(nrows - 1));
                data.Add(list);
            }
            return CreateMatrix.DenseOfRows(data);
        }

        public static DoubleMatrix Toeplitz(ArraySegment<double> col, List<double> row)
        {
            int ncols = col.Count;
            int nrows = row.Count;
            List<List<double>> data = new List<List<double>>(ncols);

            data.Add(row.ToList());

            for (int i = 1; i < ncols; i++)
            {
                List<double> list = new List<double>(nrows);
                list.Add(col.Get(i));
                list.AddRange(data.Last().Take(nrows - 1));
                data.Add(list);
            }
            return CreateMatrix.DenseOfRows(data);
        }

        public static DoubleMatrix Toeplitz(double[] col, double[] row)
        {
            int ncols = col.Length;
            int nrows = row.Length;
            List<List<double>> data = new List<List<double>>(ncols);

            data.Add(row.ToList());

            for (int i = 1; i < ncols; i++)
            {
                List<double> list = new List<double>(nrows);
                list.Add(col[i]);
                list.AddRange(data.Last().Take(nrows - 1));
                data.Add(list);
            }
            return CreateMatrix.DenseOfRows(data);
        }
        #endregion

        /// <summary>
        /// Uses Matrix Pencil method to find the estimates of the signal.
        /// </summary>
        /// <param name="input">The array from which the Hankel Matrix is created.</param>
        /// <param name="fs"></param>
        /// <param name="settings"></param>
        /// <param name="criteria"></param>
        /// <returns></returns>
        public static ModeList MPencil(double[] input, int fs, EstimationSettings settings, PronySortCriteria criteria = PronySortCriteria.Magnitude)
        {
            try
            {
                int N = input.Length;
                int L = settings.EstOrder;

                // An empty input, an order of zero, or an order equal to the length would leave no
                // Hankel rows or columns.
                if (N == 0 || L == 0 || N == L)
                {
                    throw new ArgumentException("input.Length > 0 and order < input.Length must be satisfied");
                }

                var hankel = Hankel(input, 0, N - L, N);

                var X0 = hankel.SubMatrix(0, hankel.RowCount, 0, hankel.ColumnCount - 1);
                var X1 = hankel.SubMatrix(0, hankel.RowCount, 1, hankel.ColumnCount - 1);

                // The eigenvalues of pinv(X0)·X1 are the signal poles in the z-plane. X1 is X0
                // shifted by one sample.
                var eig = (X0.PseudoInverse() * X1).Evd(Symmetricity.Asymmetric).EigenValues;
                var l = new Complex[eig.Count];

                for (int i = 0; i < eig.Count; i++)
                {
                    Complex e = eig[i];
                    // Imaginary parts below 1e-17 are snapped to zero, so real poles get exactly 0
                    // or ±π phase.
                    if (Math.Abs(e.Imaginary) < 1e-17) l[i] = new Complex(e.Real, 0);
                    else l[i] = e;
                }
                // Sorting by negative magnitude puts the slowest-decaying poles first.
                l.Sort(e => -e.Magnitude);

                var alphas = new double[l.Length];
                for (int i = 0; i < l.Length; i++)
                {
                    alphas[i] = Math.Log(l[i].Magnitude) * fs;
                }

                var freqs = new double[l.Length];
                var temp = fs / (2 * Math.PI);
                for (int i = 0; i < l.Length; i++)
                {
                    freqs[i] = l[i].Phase * temp;
                }

                FilterPoles(ref l, ref alphas, ref freqs, settings);
                if (l.Length == 0) return ModeList.Empty();

                // The complex amplitudes are fitted on the last L samples.
                var amptheta = FindAmpTheta(input.CreateSegment(N - L, L), l);
                FilterModes(ref amptheta, ref alphas, ref freqs, settings);

                ModeList modes = MergeModes(amptheta, alphas, freqs, settings);
                return modes;
            }
            catch (NonConvergenceException)
            {
                Log.Info("Algorithm did not converge");
                return ModeList.Empty();
            }
        }

        private static readonly ILog Log = LogManager.GetLogger("Obtarel.Pmu.Analysis.Prony.Matlab.MPencil");

        /// <summary>
        /// Matlab - FiltFilt.
        /// Converted from Matlab.
        /// </summary>
        /// <param name="b"></param>
        /// <param name="a"></param>
        /// <param name="x"></param>
        /// <param name="xlen"></param>
        /// <returns></returns>
        public static double[] FiltFilt(double[] b, double[] a, double[] x, int? xlen = null)
        {
            if (x.Length == 0)
            {
                return new double[0];
            }

            int xLen;
            xLen = xlen ?? x.Length;
            if (xLen > x.Length)
            {
                throw new ArgumentException("xlen exceeds x.Length");
            }

            // Make sure b and a are the same length
            int nb = b.Length;
            int na = a.Length;
            // Both coefficient vectors are zero-padded to the same length n, so the filter order
            // is n - 1.
            int n = Math.Max(na, nb);
            if (nb < n)
            {
                b = Resize(b, n);
            }
            if (na < n)
            {
                a = Resize(a, n);
            }

            // The filter order is n - 1.
            // We need enough samples to pad each side of the sequence.
            int nfilt = 3 * (n - 1);
            // The padding reads x[nfilt] and x[xLen - nfilt - 1], so more than 3·(n - 1) samples
            // are needed. For example, n = 3 needs at least 7.
            if (xLen <= nfilt)
            {
                throw new InvalidOperationException("data lenght must be at least 3x filter len");
            }

            // Find Zi such that the filter starts in steady-state.
            int w = n - 1;
            double[] A = new double[w * w];
            // The matrix is built column-major: a[1..] goes in the first column, the identity is
            // added, and -1 is placed on the superdiagonal. Solving with B gives the initial state
            // for which a constant input starts the filter in steady state. This assumes a[0] is
            // 1.
            Array.Copy(a, 1, A, 0, w);
            for (int i = 0; i < A.Length; i += w + 1)
            {
                A[i]++;
            }
            for (int i = w; i < A.Length; i += w + 1)
            {
                A[i] = -1;
            }
            DoubleMatrix m1 = CreateMatrix.Dense(w, w, A);

            int d = n - 1;
            double[] B = new double[d];
            for (int i = 0; i < B.Length; i++)
            {
                B[i] = b[i + 1] - a[i + 1] * b[0];
            }

            DoubleMatrix m2 = CreateMatrix.Dense(d, 1, B);

            DoubleMatrix v = m1.PseudoInverse() * m2;

            // Obtain the reflected sequences and extend
            // By reflecting the sequence around the end points we match the slope of data.
            double[] xx = new double[2 * nfilt + xLen];
            // Odd reflection about each end point: 2·x0 - x[k] continues the slope of the data,
            // which reduces start-up transients.
            double first = 2 * x[0];
            for (int i = 0; i < nfilt; i++)
            {
                xx[i] = first - x[nfilt - i];
            }
            Array.Copy(x, 0, xx, nfilt, xLen);
            double last = 2 * x[xLen - 1];
            for (int i = 0; i < nfilt; i++)
            {
                xx[i + nfilt + xLen] = last - x[xLen - i - 2];
            }

            // The steady-state state is scaled by the first padded sample, so the filter starts as
            // if that value had always been present.
            var fp = Filter(b, a, CreateMatrix.Dense(xx.Length, 1, xx), v * xx[0]);
            // Reverses the storage of Y in place. Math.NET returns its own storage for a dense
            // matrix, so the second pass runs backwards in time.
            Array.Reverse(fp.Y.AsColumnMajorArray());
            fp = Filter(b, a, fp.Y, v * fp.Y.AsColumnMajorArray()[0]);
            Array.Reverse(fp.Y.AsColumnMajorArray());

            double[] answers = new double[xLen];
            // Only the middle xLen samples are kept, which discards both reflected pads.
            Array.Copy(fp.Y.AsColumnMajorArray(), nfilt, answers, 0, answers.Length);
            return answers; // y[(1+nfilt):(end-nfilt)];
        }

        /// <summary>
        /// Matlab - Detrend.
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public static double[] Detrend(double[] x)
        {
            double[] t = new double[x.Length];
            for (int i = 0; i < t.Length; i++)
            {
                // The regressor is t = i/N with no constant column. Only the least-squares
                // component proportional to t is removed; a constant offset is kept.
                t[i] = i / (double)t.Length;
            }
            DoubleMatrix ti = CreateMatrix.Dense(t.Length, 1, t);
            DoubleMatrix xx = CreateMatrix.Dense(x.Length, 1, x);
            DoubleMatrix tix = ti.PseudoInverse() * xx;
            return (xx - ti * tix).AsColumnMajorArray();
        }

        /// <summary>
        /// Estimation function implementation using pc-based Recursive Least Squares method (RLS), which is transcribed from FPGA implementation.
        /// A model would have (N-1)^2 + N^2 operations, which is O(N^2)
        /// </summary>
        public class RecursiveLS
        {
            private readonly EstimationSettings _settings;

            private readonly int _n;
            private readonly int _fs;
            /// <summary>
            /// Forgetting factor: a sample k steps old is weighted by 0.97^k, which gives an
            /// effective memory of about 33 samples.
            /// </summary>
            private readonly double _lambda = 0.97;
            private readonly double _lambdaInv;
            private IndexableQueue<double> _data;

            private Vector _Theta;
            private Vector _theta;
            private DoubleMatrix _F;
            private double _phiFphi;
            private int _stateCheckCounter;

            public RecursiveLS(EstimationSettings settings, int fs, PronySortCriteria sortcriteria)
            {
                _settings = settings;
                _n = settings.EstOrder;
                _fs = fs;
                ResetState();
                _lambdaInv = 1 / _lambda;

                // The queue holds the last n + 1 samples. Index _n is the newest, and indices
                // 0.._n-1 form the regressor.
                _data = new IndexableQueue<double>(_n + 1);
                Log.Info(string.Format("RecursiveLS init for o{0}, lambda:{1}", _n, _lambda));
            }

            private void ResetState()
            {
                _Theta = CreateVector.Dense(_n, 0.0);
                _theta = CreateVector.Dense(_n, 0.0);
                _F = CreateMatrix.DenseIdentity<double>(_n, _n);
            }

            /// <summary>
            /// Process a real-time input vector from the PPA one at a time. Internal buffer must
            /// contain at least _n+1 samples to work.
            /// </summary>
            /// <param name="input"></param>
            /// <param name="onlyUpdateState">Boolean, whether to return or not estimated value.</param>
            /// <returns></returns>
            public ModeList Process(double[] input, bool onlyUpdateState)
            {
                if (input.Length != _n)
                {
                    throw new ArgumentException(string.Format("Input length is supposed to be {0}, but got {1}", _n, input.Length));
                }

                // Load the data queue
                if (_data.Count == 0)
                {
                    // The first sample is queued twice, so after the n - 1 preload items plus the
                    // last sample the queue holds exactly n + 1 values.
                    Enqueue(input[0]);
                    for (int i = 0; i < input.Length - 1; i++) Enqueue(input[i]);
                }

                return Process(input.Last(), onlyUpdateState);
            }

            private void Enqueue(double sample)
            {
                _data.Enqueue(sample);
            }

            /// <summary>
            /// Recursively measures the frequency using Least Squares algorithm.
            /// </summary>
            /// <param name="sample"></param>
            /// <param name="onlyUpdateState"></param>
            public ModeList Process(double sample, bool onlyUpdateState)
            {
                // basically we will be predicting Theta vector which is averged every sample
                //rk = (Tk*Fk*phik')/(1 + phik'*Fk*phik);
                //Wk = (F_hat - rk*phik'*F_hat)*(lambda^-1);
                //wk = Theta' * phik;
                //ek = xk-wk; % error between actual value and estimated value
                //Thetaek = Theta'+ek*rk;
                //Theta = 0.35*Theta + 0.65*Thetaek;

                Enqueue(sample);
                while (_data.Length > _n + 1) _data.Dequeue();
                if (_data.Length < _n + 1) return ModeList.Empty();

                // The regressor is the negated previous n samples, newest first, matching the
                // polynomial 1 + θ1·z^-1 + … + θn·z^-n.
                Vector phik = CreateVector.Dense(_n, i => -_data[_n - i - 1]);

                var phiksmall = phik.ToRowMatrix();
                var phikbig = phik.ToColumnMatrix();

                var ek = (_data[_n] - phiksmall * _Theta)[0];
                _phiFphi = (phiksmall * _F * phikbig)[0, 0];
                // This is the gain scale of the prediction error ek, with the forgetting factor
                // applied.
                double rk = (_lambda * ek) / (_lambda + _phiFphi);

                var numerator = (_lambdaInv * _F * phikbig) * rk;
                for (int i = 0; i < numerator.RowCount; i++)
                {
                    _theta[i] = _Theta[i] + numerator[i, 0];
                }

                var F0 = _F * phikbig * phiksmall * _F;
                double F1 = _lambda + (phiksmall * _F * phikbig)[0, 0];

                // Covariance update with forgetting.
                _F = _lambdaInv * (_F - F0 / F1);
                // clip P, for runaway prevention.
                if (_F[0, 0] > 1.0E+6)
                    _F *= 0.6666666666666666;
                // Averaging with the transpose keeps F symmetric against round-off.
                _F = (_F + _F.Transpose()) / 2;

                for (int i = 0; i < _Theta.Count; i++)
                {
                    // The new estimate is blended 65/35 with the previous one to smooth the
                    // coefficients over time.
                    _Theta[i] = _Theta[i] * 0.35 + 0.65 * _theta[i];
                }
                // Every 600 samples the state is checked for NaN; if any is found, θ and F are
                // reset to zero and the identity.
                if (++_stateCheckCounter >= 600)
                {
                    _stateCheckCounter = 0;
                    if (StateIsInvalid())
                    {
                        ResetState();
                    }
                }

                if (onlyUpdateState) return ModeList.Empty();

                // The characteristic polynomial is [1, θ1 … θn]. Its roots are the discrete poles.
                var aArr = new double[_Theta.Count + 1];
                aArr[0] = 1;
                for (int i = 0; i < _Theta.Count; i++) aArr[i + 1] = _Theta[i];

                Complex[] roots;
                try
                {
                    roots = Roots(aArr);
                }
                catch (Exception exc)
                {
                    Log.Error(exc);
                    Log.Info(string.Format("aArr: {0}", aArr.StringJoin(",")));
                    return ModeList.Empty();
                }
                // Non-finite and extremely large roots are dropped before taking logarithms.
                roots = roots.Where(i => !i.Real.IsNaNOrInfinite() && i.Magnitude < 1e300).ToArray();

                double[] alfa = roots.Select(i => Math.Log(i.Magnitude) * _fs).ToArray();
                double[] freq = roots.Select(i => i.Phase * (_fs / (2 * Math.PI))).ToArray();

                FilterPoles(ref roots, ref alfa, ref freq, _settings);

                if (roots.Length == 0) return ModeList.Empty();

                double[] vnd = _data.Skip(1).ToArray();
                // The amplitude fit uses up to the last n samples, excluding the oldest queue
                // entry.
                int mindex = _n.LimitTo(0, vnd.Length);
                Complex[] amptheta = FindAmpTheta(new ArraySegment<double>(vnd, vnd.Length - mindex, mindex), roots);

                FilterModes(ref amptheta, ref alfa, ref freq, _settings);
                return MergeModes(amptheta, alfa, freq, _settings);
            }

            private bool StateIsInvalid()
            {
                for (int i = 0; i < _Theta.Count; i++)
                {
                    if (_Theta[i].IsNaN()) return true;
                }

                for (int j = 0; j < _F.ColumnCount; j++)
                {
                    for (int i = j; i < _F.RowCount; i++)
                    {
                        if (_F[j, i].IsNaN()) return true;
                    }
                }
                return false;
            }

            private static readonly ILog Log = LogManager.GetLogger(typeof(RecursiveProny));
        }

        /// <summary>
        /// Estimation function implementation using pc-based Recursive Prony method (RP), which is transcribed from FPGA implementation.
        /// A model would have (N-1)^2 + N^2 operations, which is O(N^2)
        /// </summary>
        public class RecursiveProny
        {
            private readonly EstimationSettings _settings;

            private readonly int _n;
            private readonly int _N;
            private readonly int _fs;
            private readonly double _lambda = 0.95;
            private readonly double _lambdaInv;
            private readonly double _lambdaQ;
            private readonly double _lambdaP;
            private IndexableQueue<double> _data;

            private Vector _Theta;
            private DoubleMatrix _P;

            public RecursiveProny(EstimationSettings settings, int fs, PronySortCriteria sortcriteria)
            {
                _settings = settings;
                _n = settings.EstOrder;
                _N = settings.EstWindow;
                _fs = fs;

                _Theta = CreateVector.Dense(_n, 0.0);
                _P = CreateMatrix.DenseIdentity<double>(_n, _n);
                _lambdaInv = 1 / _lambda;
                // λ^(n-N) and λ^(N-n) scale the terms for samples that enter and leave the window.
                // λ = 0.95 gives an effective memory of about 20 samples.
                _lambdaQ = Math.Pow(_lambda, _n - _N);
                _lambdaP = Math.Pow(_lambda, _N - _n);

                // The queue holds the N + 1 samples of the sliding window. Index _N is the newest.
                _data = new IndexableQueue<double>(_N + 1);
                Log.Info(string.Format("RecursiveProny init for o{0}/w{1}", _n, _N));
            }

            /// <summary>
            /// Process a real-time input vector from the PPA one at a time. Internal buffer must
            /// contain at least N+1 samples to work.
            /// </summary>
            /// <param name="input"></param>
            /// <param name="onlyUpdateState">Boolean, whether to return or not estimated value.</param>
            /// <returns></returns>
            public ModeList Process(double[] input, bool onlyUpdateState)
            {
                if (input.Length != _N)
                {
                    throw new ArgumentException(string.Format("Input length is supposed to be {0}, but got {1}", _N, input.Length));
                }

                // Load the data queue
                if (_data.Count == 0)
                {
                    Enqueue(input[0]);
                    // Seeds the queue with input[0] twice, then the rest, so the queue is full
                    // after the last sample.
                    for (int i = 0; i < input.Length - 1; i++) Enqueue(input[i]);
                }

                return Process(input.Last(), onlyUpdateState);
            }

            private void Enqueue(double sample)
            {
                _data.Enqueue(sample);
            }

            public ModeList Process(double sample, bool onlyUpdateState)
            {
                // Algorithm steps
                //qk = aqK' * Iqk * aqK;
                //eqk = iqk' * Iqk * aqK;
                //pk = aqK' * Pk-1 * aqK;
                //dk = 1 + aqk' * Pk-1 * aqk;
                //Pk  = (Pk-1 - (Pk-1 * aqk * aqk' * Pk-1)/dk) / lambda;
                //qHat = qk0 + Pk * aqk * (nk - aqk' * qk0) - lambdaP * Pk * aqK * aqK' * qK0;
                //qk0 = 0.5 * qHat * 0.5 * qk0;
                //qk' = [1 qk0'];
                //rk = roots(qk);
                //fHat(k) = abs(log(rk) / h);

                Enqueue(sample);
                while (_data.Length > _N + 1) _data.Dequeue();
                if (_data.Length < _N + 1) return ModeList.Empty();


                // This is the matrix form of the AR graph numerator: [[y(N), y(N-1), ..., y(N-M+1)]] with 1 row and M columns.
                Vector aqk = CreateVector.Dense(_n, i => -_data[_n - i - 1]);

                var aqkSmall = aqk.ToRowMatrix();
                var aqkBig = aqk.ToColumnMatrix();

                // First rank-one update: brings in the regressor taken from the front of the
                // window, scaled by λ^(n-N).
                var term1 = (_P * aqkBig * aqkSmall * _P);
                var term2 = (aqkSmall * _P * aqkBig)[0, 0] + _lambdaQ;
                var calculateP = _lambdaInv * (_P - term1 / term2);

                // real data array, y(N) to y(1)
                Vector ar_y = CreateVector.Dense(_n, i => -_data[_N - i - 1]);
                var ar_y_small = ar_y.ToRowMatrix();
                var ar_y_big = ar_y.ToColumnMatrix();
                var otherterm = calculateP * ar_y_big * ar_y_small * calculateP;
                var othertermdenominator = (1 + ar_y_small * calculateP * ar_y_big)[0, 0];
                // Second rank-one update: brings in the regressor of the newest samples.
                _P = calculateP - otherterm / othertermdenominator;


                // The new sample's prediction error raises θ. The error of the sample at index _n,
                // weighted by λ^(N-n), lowers it.
                var temp = _Theta + _P * ar_y_big * (sample - ar_y_small * _Theta) - _lambdaP * _P * aqkBig * (_data[_n] - aqkSmall * _Theta);
                // clip P, for runaway prevention.
                if (_P[0, 0] > 1.0E+6)
                    _P *= 0.6666666666666666;
                _P = (_P + _P.Transpose()) / 2;

                // The estimate is averaged equally with the previous one to damp jitter.
                _Theta = temp * 0.5 + _Theta * 0.5;

                if (onlyUpdateState) return ModeList.Empty();

                int lastNonZeroIndex = _Theta.Count - 1;
                while (lastNonZeroIndex > 0 && (_Theta[lastNonZeroIndex].IsNaNOrInfinite() || Math.Abs(_Theta[lastNonZeroIndex]) < 1e-14)) lastNonZeroIndex--;
                if (lastNonZeroIndex == 0)
                    return ModeList.Empty();

                var aArr = new double[lastNonZeroIndex + 2];
                aArr[0] = 1;
                for (int i = 0; i <= lastNonZeroIndex; i++) aArr[i + 1] = _Theta[i];

                Complex[] roots;
                try
                {
                    roots = Roots(aArr);
                }
                catch (Exception exc)
                {
                    Log.Error(exc);
                    Log.Info(string.Format("aArr: {0}", aArr.StringJoin(",")));
                    return ModeList.Empty();
                }
                roots = roots.Where(i => !i.Real.IsNaNOrInfinite() && i.Magnitude < 1e300).ToArray();

                double[] alfa = roots.Select(i => Math.Log(i.Magnitude) * _fs).ToArray();
                double[] freq = roots.Select(i => i.Phase * (_fs / (2 * Math.PI))).ToArray();

                FilterPoles(ref roots, ref alfa, ref freq, _settings);

                if (roots.Length == 0) return ModeList.Empty();

                double[] vnd = _data.Skip(1).ToArray();
                int newCount = _n.LimitTo(0, vnd.Length);
                Complex[] amptheta = FindAmpTheta(new ArraySegment<double>(vnd, vnd.Length - newCount, newCount), roots);
                FilterModes(ref amptheta, ref alfa, ref freq, _settings);
                return MergeModes(amptheta, alfa, freq, _settings);
            }

            private static readonly ILog Log = LogManager.GetLogger(typeof(RecursiveProny));
        }

        public static ModeList MergeModes(Complex[] amptheta, double[] alphas, double[] freqs, EstimationSettings settings)
        {
            List<PronyMode> modes = new List<PronyMode>();
            for (int i = 0; i < freqs.Length; i++)
            {
                double freq = freqs[i];
                // These are the same limits as FilterModes, applied again because the merge can be
                // called on its own.
                if (Math.Abs(freq) < settings.MinFreq || Math.Abs(freq) > settings.MaxFreq) continue;
                if (alphas[i] < settings.MinSigma || alphas[i] > settings.MaxSigma) continue;
                double mag = amptheta[i].Magnitude;
                if (mag.IsNaNOrInfinite()) continue;
                // Amplitudes are compared with half of the limits, because a real oscillation
                // appears as two conjugate poles that each carry half of it. Merging adds the
                // halves back together. Near-DC terms below 1e-5 Hz are exempt.
                if ((mag < settings.MinAmplitude / 2 || mag > settings.MaxAmplitude / 2) && Math.Abs(freq) > 1e-5) continue;
                double phase = amptheta[i].Phase;

                if (phase.IsNaNOrInfinite()) continue;
                // The negative-frequency partner has the conjugate amplitude. Negating its phase
                // lets it match the positive partner in the merge.
                if (freq < 0)
                {
                    phase = -phase;
                }

                freq = Math.Abs(freq);

                PronyMode existingMode = modes.FirstOrDefault(
                        m =>
                            Math.Abs(m.Sigma - alphas[i]) < 1e-6 &&
                            Math.Abs(m.Freq - freq) < 1e-6 &&
                            Math.Abs(m.Phase) - Math.Abs(phase) < 1e-6);
                if (existingMode != null)
                {
                    existingMode.Magnitude += mag;
                    continue;
                }
                // At most EstOrder distinct modes are returned.
                if (modes.Count >= settings.EstOrder) break;

                PronyMode mode = new PronyMode(mag, phase, alphas[i], Math.Abs(freq));
                modes.Add(mode);
            }

            modes.Sort(m => -m.Magnitude);
            return new ModeList(modes);
        }

        /// <summary>
        /// Finds the complex amplitudes of the given poles by solving the Vandermonde system built from the samples.
        /// </summary>
        /// <param name="vnd"></param>
        /// <param name="l"></param>
        /// <returns></returns>
        public static Complex[] FindAmpTheta(ArraySegment<double> vnd, Complex[] l)
        {
            int count = vnd.Count;
            int countTarget = l.Length;
            // Vandermonde matrix in column-major order: column i is [1, z, z², …] with `count`
            // rows. This assumes at least two samples.
            Complex[] zkVander = new Complex[count * countTarget];

            for (int i = 0; i < countTarget; i++)
            {
                var element = l[i];
                zkVander[i * count] = Complex.One;
                zkVander[(i * count) + 1] = element;
                int vanderIndex = (i * count) + 2;
                Complex value = element;

                for (int j = 2; j < count; j++)
                {
                    value *= element;

                    // Powers of a pole outside the unit circle can overflow. Each component is
                    // clipped to ±1e300 to keep the solve finite.
                    if (Math.Abs(value.Real) > 1e300 || Math.Abs(value.Imaginary) > 1e300)
                    {
                        double realclip = Math.Sign(value.Real) * Math.Min(Math.Abs(value.Real), 1e300);
                        double imagclip = Math.Sign(value.Imaginary) * Math.Min(Math.Abs(value.Imaginary), 1e300);
                        zkVander[vanderIndex] = new Complex(realclip, imagclip);
                    }
                    else
                    {
                        zkVander[vanderIndex] = value;
                    }

                    vanderIndex++;
                }
            }
            var leftM = CreateMatrix.Dense(count, countTarget, zkVander);
            var rightM = CreateMatrix.Dense(count, 1, (i, j) => new Complex(vnd.Get(i), 0));

            // Solves V·c = samples for the complex amplitude c of each pole.
            var result = leftM.Solve(rightM);


            return result.AsColumnMajorArray();
        }

        public static void FilterModes(ref Complex[] amptheta, ref double[] alfa, ref double[] freq, EstimationSettings settings)
        {
            int k = 0;

            double max = 0;
            double lastAlphaWhenMax = 0;
            // If the strongest mode's damping is above -0.15, modes weaker than 10% of it are also
            // dropped.
            double alphaMin = -0.15;
            for (int i = 0; i < alfa.Length; i++)
            {
                if (Math.Abs(freq[i]) < settings.MinFreq || Math.Abs(freq[i]) > settings.MaxFreq) continue;
                if (alfa[i] < settings.MinSigma || alfa[i] > settings.MaxSigma) continue;

                double mag = amptheta[i].Magnitude;
                if (mag < settings.MinAmplitude / 2) continue;
                if (mag > settings.MaxAmplitude / 2 && Math.Abs(freq[i]) > 1e-5) continue;
                if (mag > max)
                {
                    lastAlphaWhenMax = alfa[i];
                    max = mag;
                }

                // Surviving entries are compacted in place, and the three arrays stay aligned by
                // index.
                alfa[k] = alfa[i];
                freq[k] = freq[i];
                amptheta[k] = amptheta[i];
                k = k + 1;
            }

            Array.Resize(ref alfa, k);
            Array.Resize(ref freq, k);
            Array.Resize(ref amptheta, k);

            // The magnitude threshold is only known after the first pass, which is why a second
            // pass is needed.
            max *= 0.1;
            if (max > 0 && lastAlphaWhenMax > alphaMin)
            {
                //this has to be done on second pass since we don't know max until very end
                k = 0;
                for (int i = 0; i < amptheta.Length; i++)
                {
                    if (amptheta[i].Magnitude > max)
                    {
                        alfa[k] = alfa[i];
                        freq[k] = freq[i];
                        amptheta[k] = amptheta[i];
                        k++;
                    }
                }
                if (k != alfa.Length)
                {
                    Array.Resize(ref alfa, k);
                    Array.Resize(ref freq, k);
                    Array.Resize(ref amptheta, k);
                }
            }
        }


        /// <summary>
        /// Keeps only the poles whose damping lies strictly within the sigma limits and whose
        /// frequency does not exceed the maximum frequency.
        /// </summary>
        /// <param name="r"></param>
        /// <param name="alfa"></param>
        /// <param name="freq"></param>
        /// <param name="settings"></param>
        public static void FilterPoles(ref Complex[] r, ref double[] alfa, ref double[] freq, EstimationSettings settings)
        {
            int k = 0;
            for (int i = 0; i < alfa.Length; i++)
            {
                // The sigma bounds are strict and the frequency limit is inclusive. The minimum
                // frequency is applied later, in FilterModes.
                if (alfa[i] > settings.MinSigma && alfa[i] < settings.MaxSigma && Math.Abs(freq[i]) <= settings.MaxFreq)
                {
                    alfa[k] = alfa[i];
                    freq[k] = freq[i];
                    r[k] = r[i];
                    k = k + 1;
                }
            }

            // The arrays are resized only when something was removed.
            if (k != alfa.Length)
            {
                Array.Resize(ref alfa, k);
                Array.Resize(ref freq, k);
                Array.Resize(ref r, k);
            }
        }

        public static ModeList RecursivePronyFreqEst(RecursiveProny rp, double[] input, bool onlyUpdateState)
        {
            return rp.Process(input, onlyUpdateState);
        }

        public static ModeList RecursiveLSFreqEst(RecursiveProny rp, double[] input, bool updateStateOnly)
        {
            return rp.Process(input, updateStateOnly);
        }


        /// <summary>
        /// Difference from Prony is that C is a column array instead of row.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="fs"></param>
        /// <param name="settings"></param>
        /// <param name="criteria"></param>
        /// <returns></returns>
        public static ModeList LeastSquaresFreqEst(double[] input, int fs, EstimationSettings settings, PronySortCriteria criteria = PronySortCriteria.Magnitude)
        {
            int N = input.Length;
            int n = settings.EstOrder;

            // first, by making an m x n data matrix: A = [y(n-1:n+m-2);y(n-2:n+m-3);...]
            var vnd = input.CreateFromRangeInclusive(n - 1, N - 2);
            var c = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                c.Add(input[n - 1 - i]);
            }
            var A = Toeplitz(vnd, c);


            // Then solve A * a = -y in the least squares sense using the pseudo inverse.
            DoubleMatrix y = CreateMatrix.Dense(N - n, 1, input.CreateFromRangeInclusive(n, N - 1).ToArray());
            // Least-squares AR coefficients: y(t) ≈ -Σ a_i·y(t-i).
            DoubleMatrix a = -A.PseudoInverse() * y;
            int i2 = a.RowCount - 1;
            // Trailing coefficients below 1e-14 are dropped. If only the first remains, no model
            // is returned.
            for (; i2 > 0 && Math.Abs(a[i2, 0]) < 1e-14; i2--) { } // skip empty values. 
            if (i2 == 0)
            {
                return ModeList.Empty();
            }

            // Calculate the roots, Z = {z1, z2, ... }, of polynomial p(z) = 1 + a1 * z^-1 + ... + am * z^-m = 0, which find the roots in a complex plane z.
            var aArr = new double[i2 + 2];
            aArr[0] = 1;
            for (int i = 0; i <= i2; i++)
            {
                aArr[i + 1] = a[i, 0];
            }

            var roots = Roots(aArr);
            bool hasInf = false;
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i].Real.IsNaNOrInfinite() || roots[i].Magnitude >= 1.0E+300)
                {
                    hasInf = true;
                }

                // Imaginary parts below 1e-17 are snapped to zero so that real poles have exact
                // phase.
                if (Math.Abs(roots[i].Imaginary) < 1e-17) roots[i] = new Complex(roots[i].Real, 0);
            }

            if (hasInf)
            {
                roots = roots.Where(i => !i.Real.IsNaNOrInfinite() && i.Magnitude < 1e300).ToArray();
            }

            double[] alfa = roots.Select(i => Math.Log(i.Magnitude) * fs).ToArray();
            double[] freq = roots.Select(i => i.Phase * (fs / (2 * Math.PI))).ToArray();

            FilterPoles(ref roots, ref alfa, ref freq, settings);
            if (roots.Length == 0) return ModeList.Empty();

            // The amplitudes are fitted on the last n samples.
            Complex[] amptheta = FindAmpTheta(input.CreateSegment(N - n, n), roots);
            FilterModes(ref amptheta, ref alfa, ref freq, settings);
            return MergeModes(amptheta, alfa, freq, settings);
        }

        /// <summary>
        /// Criteria used to sort the estimated modes.
        /// </summary>
        public enum PronySortCriteria
        {
            Magnitude,
            Energy,
        }
    }
}
