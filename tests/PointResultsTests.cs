/*
 * Tests the helpers that work across points or copy results. The points are built by hand with
 * their channel values already set, so no fit runs here. The raw readings are flat steps keyed by
 * Position, so each point's amplitude is known exactly.
 */
namespace DeviceDriverLib.Tests
{
	using System.Collections.Generic;
	using System.Linq;
	using Xunit;

	using CalculationLib;
	using CommonLib;

	public class PointResultsTests
	{
		/// <summary>
		/// Every built point stores its values under this channel, and the Values helper reads them
		/// back from it.
		/// </summary>
		private const string Channel = "FAM";

		// Flat for 8 cycles, then a step of the given amplitude: FindMaxAmp sees the whole step.
		private static double[] Step(double amplitude)
		{
			// Indices 0 to 7 read 100 and indices 8 to 19 read 100 plus the amplitude.
			return Enumerable.Range(0, 20).Select(i => i < 8 ? 100.0 : 100.0 + amplitude).ToArray();
		}

		/// <summary>
		/// The grade is stored as an int and FluorescenceValues as {0, 1, 2}, so a reset to zeros
		/// or a change in grade can be seen.
		/// </summary>
		private static PointInfo Point(int position, double ct, int estimation, string description = "R = 0.999")
		{
			var channel = new ChannelContext();
			channel.Values[ResultNames.Ct] = ct;
			channel.Values[ResultNames.FluorescenceValues] = new double[] { 0, 1, 2 };
			channel.Values[ResultNames.Estimation] = estimation;
			channel.Values[ResultNames.EstimationDescription] = description;
			var point = new PointInfo() { Position = position, Name = "P" + position, PointResults = new PointContext() };
			point.PointResults.Channels[Channel] = channel;
			return point;
		}

		private static Dictionary<string, object> Values(PointInfo point)
		{
			return point.PointResults.Channels[Channel].Values;
		}

		[Fact]
		public void NtcFilterMarksPointsBelowThreshold()
		{
			// The amplitudes are 1000, 800 and 30, against a threshold of 5. The fourth point has
			// no channel entry at all, and the filter must pass over it.
			var raw = new Dictionary<int, double[]>() { { 1, Step(1000) }, { 2, Step(800) }, { 3, Step(30) } };
			var points = new List<PointInfo>() { Point(1, 20, 0), Point(2, 21, 1), Point(3, 30, 2),
				new PointInfo() { Position = 4, PointResults = new PointContext() } };
			var parameters = new DataProcessingHelper.NtcDataParameters() { ThreasholdNtc = 5 };

			DataProcessingHelper.NtcFilter(raw, points, Channel, parameters);

			// Only the 30-amplitude point is marked: its Ct becomes NaN, its grade becomes 4, its
			// values are zeroed and "NTC: 3 < 5" is joined to its old description. The
			// 800-amplitude point keeps its values.
			Assert.Equal(double.NaN, Values(points[2])[ResultNames.Ct]);
			Assert.Equal((int)E_PointState.NTC, Values(points[2])[ResultNames.Estimation]);
			Assert.All((double[])Values(points[2])[ResultNames.FluorescenceValues], o => Assert.Equal(0, o));
			Assert.StartsWith("R = 0.999; NTC: 3 < 5", (string)Values(points[2])[ResultNames.EstimationDescription]);
			Assert.Equal(21.0, Values(points[1])[ResultNames.Ct]);
			Assert.Equal(1, Values(points[1])[ResultNames.Estimation]);
			Assert.Equal(new double[] { 0, 1, 2 }, Values(points[1])[ResultNames.FluorescenceValues]);

			// With no point holding values for the channel, nothing changes.
			var others = new List<PointInfo>() { Point(1, 20, 0) };
			// No point holds values for "ROX", so the points must come back unchanged.
			DataProcessingHelper.NtcFilter(raw, others, "ROX", parameters);
			Assert.Equal(20.0, Values(others[0])[ResultNames.Ct]);
		}

		[Fact]
		public void AddCtValuesShiftsByAmplitudeAndSkipsNtc()
		{
			var raw = new Dictionary<int, double[]>() { { 1, Step(1000) }, { 2, Step(250) }, { 3, Step(100) } };
			var points = new List<PointInfo>() { Point(1, 15, 0), Point(2, 20, 0), Point(3, 30, (int)E_PointState.NTC) };

			// With a shift of 0.5, the 1000-amplitude point moves from 15 to 15.5 and the
			// 250-amplitude one from 20 to 22.5. The point graded NTC stays at 30.
			DataProcessingHelper.AddCtValues(raw, points, Channel, new DataProcessingHelper.NtcDataParameters(), 0.5);

			Assert.Equal(15.5, Values(points[0])[ResultNames.Ct]);
			Assert.Equal(22.5, Values(points[1])[ResultNames.Ct]);
			Assert.Equal(30.0, Values(points[2])[ResultNames.Ct]);
		}

		[Fact]
		public void CopyValueOverwritesAddsAndKeepsWhatTheSourceLacks()
		{
			var source = new ChannelContext();
			source.Values[ResultNames.Ct] = 18.0;
			source.Values[ResultNames.Estimation] = 1;
			var destination = new ChannelContext();
			destination.Values[ResultNames.Ct] = 25.0;
			destination.Values[ResultNames.EstimationDescription] = "kept";

			// Ct is overwritten and Estimation is added. The destination keeps its Description,
			// because the source has none.
			DeviceDriverHelper.CopyValue(source, destination, ResultNames.Ct);
			DeviceDriverHelper.CopyValue(source, destination, ResultNames.Estimation);
			DeviceDriverHelper.CopyValue(source, destination, ResultNames.EstimationDescription);

			Assert.Equal(18.0, destination.Values[ResultNames.Ct]);
			Assert.Equal(1, destination.Values[ResultNames.Estimation]);
			Assert.Equal("kept", destination.Values[ResultNames.EstimationDescription]);
		}

		[Fact]
		public void CopyPointCopiesIdentityWithEmptyResults()
		{
			PointInfo point = Point(3, 20, 0);
			point.PointType = E_PointType.Standard;
			point.PositionName = "A3";

			// The copy keeps the four identity fields but gets a new, empty PointContext instead
			// of sharing the original's.
			PointInfo copy = DeviceDriverHelper.CopyPoint(point);

			Assert.Equal((3, E_PointType.Standard, "A3", "P3"), (copy.Position, copy.PointType, copy.PositionName, copy.Name));
			Assert.Empty(copy.PointResults.Channels);
			Assert.NotSame(point.PointResults, copy.PointResults);
		}

		[Fact]
		public void AddDescriptionJoinsNonEmptySides()
		{
			// The sides are joined with "; ", and a null or empty side is dropped together with
			// the separator.
			Assert.Equal("a; b", DataProcessingHelper.AddDescription("a", "b"));
			Assert.Equal("b", DataProcessingHelper.AddDescription(null, "b"));
			Assert.Equal("a", DataProcessingHelper.AddDescription("a", ""));
		}
	}
}
