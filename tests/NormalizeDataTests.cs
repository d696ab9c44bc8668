/*
 * Tests NormalizeData against a synthetic 40-cycle curve with a known sigmoid. Each test fills a
 * fresh ChannelContext and checks the values written under the ResultNames keys. The tests also
 * cover null and short input, cut-off first cycles, the rise rule and the corrected fit for a
 * sagging plateau.
 */
namespace DeviceDriverLib.Tests
{
	using System;
	using System.Linq;
	using Xunit;

	using CalculationLib;
	using CommonLib;
	using static DeviceDriverLib.DataProcessingHelper;

	public class NormalizeDataTests
	{
		/// <summary>
		/// These are the midpoint and width of the sigmoid. The expected Ct follows LMProcessor's
		/// formula: 22 - 2 * ln(2 + √3) ≈ 22 - 2.634 = 19.366.
		/// </summary>
		private const double Mid = 22, Width = 2;

		// Baseline 500 with a small drift, a sigmoid of height 2000 and a little fixed noise.
		private static double[] Curve(double height = 2000, double mid = Mid)
		{
			// The fixed seed makes every call return identical noise in [-2, 2). The test
			// comparing two separate Curve() results to nine digits depends on this.
			var random = new Random(7);
			return Enumerable.Range(1, 40).Select(x => 500 + 0.5 * x + height / (1 + Math.Exp(-(x - mid) / Width)) + random.NextDouble() * 4 - 2).ToArray();
		}

		/// <summary>
		/// ProcessingParams keeps the LMProcessor defaults: no cycles cut, MinSignalToNoise 10, and
		/// R borders 0.998 and 0.99. IsUseCtCorrectionData stays false unless a test sets it.
		/// </summary>
		private static NormalizeDataParams Params(DeviceType deviceType = DeviceType.Plate)
		{
			return new NormalizeDataParams()
			{
				DeviceType = deviceType,
				ProcessingParams = new MinLMProcessor.LMProcessor.ProcessingParams(),
				MRParameters = new MRParameters() { Delta = 0.1, CyclesCount = 3, AveragedValuesCount = 2 }
			};
		}

		private static ChannelContext Normalize(double[] raw, NormalizeDataParams parameters)
		{
			var context = new ChannelContext();
			NormalizeData(raw, E_PointType.Sample, context, parameters);
			return context;
		}

		[Theory]
		[InlineData(DeviceType.Rotor)]
		[InlineData(DeviceType.Plate)]
		public void ClearCurveGivesCtAtTheSecondDerivativeMaximum(DeviceType deviceType)
		{
			ChannelContext context = Normalize(Curve(), Params(deviceType));

			// The accepted Ct range is 19.366 ± 0.5, so from about 18.87 to 19.87.
			Assert.InRange((double)context.Values[ResultNames.Ct], Mid - Width * Math.Log(2 + Math.Sqrt(3)) - 0.5, Mid - Width * Math.Log(2 + Math.Sqrt(3)) + 0.5);
			double[] normalized = (double[])context.Values[ResultNames.FluorescenceValues];
			Assert.Equal(40, normalized.Length);
			Assert.True(normalized[39] > normalized[0]);
			// The expected value is an int, so the grade must be stored as a boxed int, not as an
			// E_Estimation; 0 is Excellent.
			Assert.Equal(0, context.Values[ResultNames.Estimation]);
			Assert.Equal(false, context.Values[ResultNames.IsDataUnreliable]);
		}

		[Fact]
		public void NullOrEmptyInputGivesNaN()
		{
			Assert.Equal(double.NaN, Normalize(null, Params()).Values[ResultNames.Ct]);
			Assert.Equal(double.NaN, Normalize(new double[0], Params()).Values[ResultNames.Ct]);
		}

		[Fact]
		public void ZeroReadingIsReplacedInTheCallersArray()
		{
			double[] raw = Curve();
			// The expected replacement is the mean of the two neighbouring readings, taken before
			// index 10 is zeroed.
			double expected = (raw[9] + raw[11]) / 2;
			raw[10] = 0;

			Normalize(raw, Params());

			Assert.Equal(expected, raw[10]);
		}

		[Theory]
		[InlineData(DeviceType.Rotor)]
		[InlineData(DeviceType.Plate)]
		public void MoreCyclesNeededExtendTheSameCurve(DeviceType deviceType)
		{
			double[] full = (double[])Normalize(Curve(), Params(deviceType)).Values[ResultNames.FluorescenceValues];
			var context = new ChannelContext();
			// This overload asks for 45 values from 40 readings. The first 40 must match the plain
			// call, and the result is flagged as unreliable.
			NormalizeData(Curve(), true, 45, E_PointType.Sample, context, Params(deviceType));

			double[] longer = (double[])context.Values[ResultNames.FluorescenceValues];
			Assert.Equal(45, longer.Length);
			for (int i = 0; i < full.Length; i++)
				Assert.Equal(full[i], longer[i], 9);
			Assert.Equal(true, context.Values[ResultNames.IsDataUnreliable]);
		}

		[Fact]
		public void NoAmplificationIsGradedThreeAndCleared()
		{
			// A height of 0 leaves only drift and noise, which must give grade 3, a NaN Ct and
			// all-zero normalized values.
			ChannelContext context = Normalize(Curve(0), Params());

			Assert.Equal(3, context.Values[ResultNames.Estimation]);
			Assert.Equal(double.NaN, context.Values[ResultNames.Ct]);
			Assert.All((double[])context.Values[ResultNames.FluorescenceValues], o => Assert.Equal(0, o));

			// A sigmoid whose midpoint lies before the first cycle.
			Assert.Equal(3, Normalize(Curve(2000, -1), Params()).Values[ResultNames.Estimation]);
		}

		[Fact]
		public void CuttedPointsAreLeftOutOfTheFit()
		{
			double[] raw = Curve();
			// The first two readings are set far above the curve. With CuttedPointsCount 2 the fit
			// starts at index 2, so the grade is still 0.
			raw[0] = raw[1] = 5000;
			NormalizeDataParams parameters = Params();
			parameters.ProcessingParams.CuttedPointsCount = 2;

			Assert.Equal(0, Normalize(raw, parameters).Values[ResultNames.Estimation]);
		}

		[Fact]
		public void RiseRuleMovesTheEstimation()
		{
			NormalizeDataParams failing = Params();
			// An enormous Delta makes the rise rule fail, which moves a grade 0 fit to 1 and
			// appends "MP-".
			failing.MRParameters.Delta = 1e9;
			ChannelContext context = Normalize(Curve(), failing);
			Assert.Equal(1, context.Values[ResultNames.Estimation]);
			Assert.EndsWith("MP-", (string)context.Values[ResultNames.EstimationDescription]);

			// Graded 3 by the signal-to-noise rule, yet the Ct lies inside the curve and the rise
			// rule passes.
			NormalizeDataParams passing = Params();
			// No sigmoid height can reach 1e9 times the RMS, so the fit grades this curve 3; the
			// passing rise rule lifts it to 2 with "MP+".
			passing.ProcessingParams.EstimationParams.MinSignalToNoise = 1e9;
			context = Normalize(Curve(), passing);
			Assert.Equal(2, context.Values[ResultNames.Estimation]);
			Assert.EndsWith("MP+", (string)context.Values[ResultNames.EstimationDescription]);
		}

		[Fact]
		public void SaggingPlateauUsesTheCorrectedFit()
		{
			double[] raw = Curve();
			// The plateau drops by 40 at index 32 and by 320 at index 39. The highest reading lies
			// before the end, so a fit up to that reading exists.
			for (int i = 32; i < raw.Length; i++)
				raw[i] -= 40 * (i - 31);
			NormalizeDataParams parameters = Params();
			parameters.IsUseCtCorrectionData = true;

			ChannelContext context = Normalize(raw, parameters);

			Assert.StartsWith("Corrected", (string)context.Values[ResultNames.EstimationDescription]);
			Assert.InRange((double)context.Values[ResultNames.Ct], 18, 21);
		}

		[Fact]
		public void TooFewPointsLeaveTheContextAsItWas()
		{
			var context = new ChannelContext();
			context.Values[ResultNames.Ct] = 12.5;

			// Four readings are fewer than the five coefficients the fit needs, and the context
			// must keep its single earlier value.
			NormalizeData(new double[] { 1, 2, 3, 4 }, E_PointType.Sample, context, Params());

			Assert.Single(context.Values);
			Assert.Equal(12.5, context.Values[ResultNames.Ct]);
		}
	}
}
