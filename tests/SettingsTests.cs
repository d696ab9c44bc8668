namespace DeviceDriverLib.Tests
{
	using Xunit;

	public class SettingsTests
	{
		// The caller's part: every device driver derives its own settings class.
		public class DriverSettings : CalculationSettings
		{
		}

		[Fact]
		public void SettingsComeBackFromXmlAndOtherTextGivesNull()
		{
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

			Assert.Null(CalculationSettings.CreateFromString<DriverSettings>("Delta=0.25"));
		}
	}
}
