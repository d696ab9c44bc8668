/*
 * Tests CalculationSettings through classes derived from it. One test writes every nested group to
 * XML with ToString and reads it back with CreateFromString. The other reads a not-yet-used
 * derived type from two threads at once.
 */
namespace DeviceDriverLib.Tests
{
	using Xunit;

	public class SettingsTests
	{
		// The caller's part: every device driver derives its own settings class.
		public class DriverSettings : CalculationSettings
		{
		}

		/// <summary>
		/// Only the thread test uses this type, so both threads read a type that nothing read
		/// before.
		/// </summary>
		public class RaceSettings : CalculationSettings
		{
		}

		[Fact]
		public void SettingsComeBackFromXmlAndOtherTextGivesNull()
		{
			// At least one value is set in each nested group, so the round trip covers nested
			// objects as well as top-level ones.
			var settings = new DriverSettings() { IsUseCtCorrectionData = true, IsCalculateThreasholdNtc = true, ThreasholdNtc = 7.5 };
			settings.MRParameters.Delta = 0.25;
			settings.MRParameters.CyclesCount = 4;
			settings.MRParameters.IsRegionLimited = true;
			settings.MRParameters.RegionMax = 8;
			settings.ProcessingParams.CuttedPointsCount = 3;
			settings.ProcessingParams.RCorrBorderValue = 0.95;
			settings.ProcessingParams.EstimationParams.MinSignalToNoise = 12;
			settings.ProcessingParams.AccuracyParams.MaxIterations = 250;

			string xml = settings.ToString();
			DriverSettings read = CalculationSettings.CreateFromString<DriverSettings>(xml);

			Assert.Equal(xml, read.ToString());
			Assert.True(read.IsUseCtCorrectionData);
			Assert.Equal(7.5, read.ThreasholdNtc);
			Assert.Equal(0.25, read.MRParameters.Delta);
			Assert.Equal(8, read.MRParameters.RegionMax);
			Assert.Equal(3, read.ProcessingParams.CuttedPointsCount);
			Assert.Equal(12, read.ProcessingParams.EstimationParams.MinSignalToNoise);
			Assert.Equal(250, read.ProcessingParams.AccuracyParams.MaxIterations);

			// Text that is not XML gives null rather than an exception.
			Assert.Null(CalculationSettings.CreateFromString<DriverSettings>("Delta=0.25"));
		}

		[Fact]
		public void TwoThreadsReadingANewSettingsTypeAtOnceBothGetIt()
		{
			// The root element is the class name. Only ThreasholdNtc is given, so every other
			// setting keeps its default.
			string xml = "<RaceSettings><ThreasholdNtc>3</ThreasholdNtc></RaceSettings>";
			// The barrier releases both tasks together. LongRunning gives each task its own
			// thread, so neither waits at the barrier for a task still queued.
			var start = new System.Threading.Barrier(2);
			var reads = new System.Threading.Tasks.Task<RaceSettings>[2];
			for (int i = 0; i < reads.Length; i++)
			{
				reads[i] = System.Threading.Tasks.Task.Factory.StartNew(() => { start.SignalAndWait(); return CalculationSettings.CreateFromString<RaceSettings>(xml); }, System.Threading.Tasks.TaskCreationOptions.LongRunning);
			}

			// Result blocks until each task ends and rethrows any exception it raised.
			Assert.All(reads, r => Assert.Equal(3, r.Result.ThreasholdNtc));
		}
	}
}
