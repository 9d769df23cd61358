using System;

internal partial class Module1 {
	/// <summary>
	/// Least-squares fit of a polynomial of the given order to the points (x, y). coeffs[i]
	/// multiplies x^i, the order that EvaluateCalibration and EvaluatePolynomial read. The normal
	/// equations are solved by Gaussian elimination with partial pivoting, on x divided by its
	/// largest magnitude so that higher orders stay well conditioned. Returns false, with coeffs
	/// null, when fewer than order + 1 points are given or the system is singular.
	/// </summary>
	internal static bool FitPolynomial(double[] x, double[] y, int order, out double[] coeffs)
	{
		int i, j, k, pivot;
		int n = order + 1;
		double scale;
		double u;
		double factor;
		double[,] a;
		double[] b;

		coeffs = null;
		if (order < 0 || x.Length != y.Length || x.Length < n)
		{
			return false;
		}
		scale = 0.0;
		for (i = 0; i < x.Length; i++)
		{
			scale = Math.Max(scale, Math.Abs(x[i]));
		}
		if (scale == 0.0)
		{
			scale = 1.0;
		}
		// Normal equations: a[j, k] is the sum of u^(j+k) and b[j] the sum of y*u^j, with u = x/scale.
		a = new double[n, n];
		b = new double[n];
		for (i = 0; i < x.Length; i++)
		{
			u = x[i] / scale;
			for (j = 0; j < n; j++)
			{
				b[j] = y[i] * Math.Pow(u, j) + b[j];
				for (k = 0; k < n; k++)
				{
					a[j, k] = Math.Pow(u, j + k) + a[j, k];
				}
			}
		}
		for (j = 0; j < n; j++)
		{
			pivot = j;
			for (i = j + 1; i < n; i++)
			{
				if (Math.Abs(a[i, j]) > Math.Abs(a[pivot, j]))
				{
					pivot = i;
				}
			}
			// Entries of a are at most the number of points, so a pivot this small means the points
			// don't determine the polynomial.
			if (Math.Abs(a[pivot, j]) < 1e-12 * x.Length)
			{
				return false;
			}
			for (k = 0; k < n; k++)
			{
				(a[j, k], a[pivot, k]) = (a[pivot, k], a[j, k]);
			}
			(b[j], b[pivot]) = (b[pivot], b[j]);
			for (i = j + 1; i < n; i++)
			{
				factor = a[i, j] / a[j, j];
				for (k = j; k < n; k++)
				{
					a[i, k] = a[i, k] - factor * a[j, k];
				}
				b[i] = b[i] - factor * b[j];
			}
		}
		coeffs = new double[n];
		for (j = n - 1; j >= 0; j--)
		{
			u = b[j];
			for (k = j + 1; k < n; k++)
			{
				u = u - a[j, k] * coeffs[k];
			}
			coeffs[j] = u / a[j, j];
		}
		// Undo the scaling: the coefficient of x^j is that of u^j divided by scale^j.
		for (j = 0; j < n; j++)
		{
			coeffs[j] = coeffs[j] / Math.Pow(scale, j);
		}
		return true;
	}
}
