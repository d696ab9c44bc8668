namespace MinLMProcessor
{
	using System;
	using System.Linq;

	using MathNet.Numerics.LinearAlgebra;
	using MathNet.Numerics.Optimization;
	using MathNet.Numerics.Statistics;

	/// <summary>
	/// Fits a linear baseline plus a sigmoid, F(x) = c0 + c1*x + c2 / (1 + exp(-(x - c3) / c4)), to
	/// a channel's raw readings with the Levenberg-Marquardt minimizer of MathNet.Numerics.
	/// </summary>
	public class LMProcessor
	{
		public struct Pt
		{
			public double X;
			public double Y;
		}

		public enum E_Estimation
		{
			Excellent = 0,
			Good = 1,
			Poor = 2,
			NoAmplification = 3
		}

		public class EstimationParams
		{
			/// <summary>
			/// The sigmoid's height must reach this many root-mean-square residuals.
			/// </summary>
			public double MinSignalToNoise { get; set; } = 10;
			/// <summary>
			/// R from which the estimation is 0.
			/// </summary>
			public double HighRBorderValue { get; set; } = 0.998;
			/// <summary>
			/// R from which the estimation is 1; below it the estimation is 2.
			/// </summary>
			public double LowRBorderValue { get; set; } = 0.99;
		}

		public class AccuracyParams
		{
			public int MaxIterations { get; set; } = 1000;
		}

		public class ProcessingParams
		{
			public EstimationParams EstimationParams { get; set; } = new EstimationParams();
			public AccuracyParams AccuracyParams { get; set; } = new AccuracyParams();
			/// <summary>
			/// R of the corrected fit below which it is not trusted.
			/// </summary>
			public double RCorrBorderValue { get; set; } = 0.99;
			/// <summary>
			/// How many first cycles the fit leaves out.
			/// </summary>
			public int CuttedPointsCount { get; set; }
		}

		public class EstimationResult
		{
			public E_Estimation Estimation { get; set; }
			public string Description { get; set; }
		}

		public class CalculationResult
		{
			public double[] Coeffs { get; set; }
			public double Ct { get; set; }
			public double R { get; set; }
			public EstimationResult EstimationResult { get; set; }
			public Pt[] NormalizedDataForRotor { get; set; }
			public Pt[] NormalizedDataForPlate { get; set; }
		}

		public class Result
		{
			public CalculationResult CalculationResult { get; set; }
			/// <summary>
			/// The fit up to the highest point when the plateau sags after it; otherwise null.
			/// </summary>
			public CalculationResult CtCorrectionResult { get; set; }
			public int CuttedPointsCount { get; set; }
		}

		private const int CoeffsCount = 5;

		private static double F(double[] c, double x)
		{
			return c[0] + c[1] * x + FNormalizationForPlate(c, x);
		}

		public static double FNormalizationForPlate(double[] c, double x)
		{
			return c[2] / (1 + Math.Exp(-(x - c[3]) / c[4]));
		}

		public static double FNormalizationForRotor(double[] c, double x, double baseValue)
		{
			return FNormalizationForPlate(c, x) / baseValue;
		}

		/// <summary>
		/// Returns null when no fit can be made.
		/// </summary>
		public static Result Process(Pt[] points, ProcessingParams p)
		{
			int cutted = p.CuttedPointsCount;
			CalculationResult calculationResult = Fit(points, cutted, points.Length, p);
			if (calculationResult == null)
				return null;

			Result result = new Result() { CalculationResult = calculationResult, CuttedPointsCount = cutted };

			int highestIndex = cutted;
			for (int i = cutted; i < points.Length; i++)
				if (points[i].Y > points[highestIndex].Y)
					highestIndex = i;

			if (highestIndex < points.Length - 1)
				result.CtCorrectionResult = Fit(points, cutted, highestIndex + 1, p);

			return result;
		}

		/// <summary>
		/// Fits points[from..to) and evaluates the normalized curves for every input point.
		/// </summary>
		private static CalculationResult Fit(Pt[] points, int from, int to, ProcessingParams p)
		{
			Pt[] kept = points.Skip(from).Take(to - from).ToArray();
			if (kept.Length < CoeffsCount)
				return null;

			double[] x = kept.Select(o => o.X).ToArray();
			double[] y = kept.Select(o => o.Y).ToArray();

			double min = y.Min();
			double range = y.Max() - min;
			double[] start = { y[0], 0, range, kept.First(o => o.Y >= min + range / 2).X, 1.5 };

			double[] c;
			try
			{
				IObjectiveModel model = ObjectiveFunction.NonlinearModel((cv, xx) => F(cv.ToArray(), xx),
					Vector<double>.Build.DenseOfArray(x), Vector<double>.Build.DenseOfArray(y));
				var minimizer = new LevenbergMarquardtMinimizer(maximumIterations: p.AccuracyParams.MaxIterations);
				c = minimizer.FindMinimum(model, Vector<double>.Build.DenseOfArray(start)).MinimizingPoint.ToArray();
			}
			catch (Exception)
			{
				return null;
			}

			if (c.Any(o => double.IsNaN(o) || double.IsInfinity(o)))
				return null;

			double[] fitted = x.Select(o => F(c, o)).ToArray();
			double rms = Math.Sqrt(fitted.Zip(y, (f, r) => (f - r) * (f - r)).Average());
			double R = Correlation.Pearson(fitted, y);

			EstimationResult estimation = new EstimationResult();
			// A drifting flat curve is otherwise fitted by a sigmoid that rises before the first
			// kept cycle or after the last one.
			if (!(c[2] >= p.EstimationParams.MinSignalToNoise * rms) || c[3] < x.First() || c[3] > x.Last())
			{
				estimation.Estimation = E_Estimation.NoAmplification;
				estimation.Description = "No amplification";
			}
			else
			{
				if (R >= p.EstimationParams.HighRBorderValue)
					estimation.Estimation = E_Estimation.Excellent;
				else if (R >= p.EstimationParams.LowRBorderValue)
					estimation.Estimation = E_Estimation.Good;
				else
					estimation.Estimation = E_Estimation.Poor;

				estimation.Description = "R = " + Math.Round(R, 4).ToString();
			}

			double baseValue = points[p.CuttedPointsCount].Y;

			return new CalculationResult()
			{
				Coeffs = c,
				Ct = c[3] - c[4] * Math.Log(2 + Math.Sqrt(3)),
				R = R,
				EstimationResult = estimation,
				NormalizedDataForPlate = points.Select(o => new Pt() { X = o.X, Y = FNormalizationForPlate(c, o.X) }).ToArray(),
				NormalizedDataForRotor = points.Select(o => new Pt() { X = o.X, Y = FNormalizationForRotor(c, o.X, baseValue) }).ToArray()
			};
		}
	}
}
