/*
 * Reads calculation settings from the XML file in args[0] and one curve per non-blank line of
 * args[1], then fits each curve into a channel context and prints its Ct, grade and description.
 * Each curve is normalized as soon as it is read, and every point shares one parameters object.
 * The NTC filter runs only after the loop, because it takes the whole dictionary of raw readings
 * and every point at once. The program returns 1 when the settings text is not ExampleSettings
 * XML, and 0 otherwise.
 */
namespace DeviceDriverLib.Example
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;

	using CalculationLib;
	using CommonLib;

	// The caller's part: a device driver derives its own settings class.
	public class ExampleSettings : CalculationSettings
	{
	}

	public static class Program
	{
		/// <summary>
		/// Every point's results are stored and read back under this key, and NtcFilter is given
		/// the same key.
		/// </summary>
		private const string Channel = "FAM";

		// Arguments: <settings.xml> <curves.txt> Rotor|Plate. A curves line is a point's name, then
		// its raw readings, separated by spaces.
		public static int Main(string[] args)
		{
			// CreateFromString gives null rather than throwing for text that is not settings XML;
			// the settings tests check this with "Delta=0.25".
			ExampleSettings settings = CalculationSettings.CreateFromString<ExampleSettings>(File.ReadAllText(args[0]));
			if (settings == null)
			{
				Console.WriteLine(args[0] + " holds no ExampleSettings XML");
				return 1;
			}

			// Enum.Parse throws for a third argument that is not a DeviceType member name, so only
			// values such as Rotor or Plate get past this.
			var parameters = new DataProcessingHelper.NormalizeDataParams()
			{
				DeviceType = Enum.Parse<DataProcessingHelper.DeviceType>(args[2]),
				ProcessingParams = settings.ProcessingParams,
				IsUseCtCorrectionData = settings.IsUseCtCorrectionData,
				MRParameters = settings.MRParameters
			};

			// The keys are each point's Position, which is its index in points, so NtcFilter can
			// pair readings with points.
			var rawValues = new Dictionary<int, double[]>();
			var points = new List<PointInfo>();
			// Blank lines are skipped before they take a Position; double.Parse uses the invariant
			// culture, so '.' is the decimal separator and a non-number throws.
			foreach (string line in File.ReadAllLines(args[1]).Where(o => o.Trim().Length > 0))
			{
				string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				var point = new PointInfo() { Position = points.Count, Name = parts[0], PointResults = new PointContext() };
				rawValues[point.Position] = parts.Skip(1).Select(o => double.Parse(o, CultureInfo.InvariantCulture)).ToArray();

				var channel = new ChannelContext();
				// The tests show that NormalizeData replaces a zero reading inside the array it is
				// given. rawValues therefore holds the repaired readings that NtcFilter later
				// sees.
				DataProcessingHelper.NormalizeData(rawValues[point.Position], E_PointType.Sample, channel, parameters);
				point.PointResults.Channels[Channel] = channel;
				points.Add(point);
			}

			if (settings.IsCalculateThreasholdNtc)
				DataProcessingHelper.NtcFilter(rawValues, points, Channel, new DataProcessingHelper.NtcDataParameters() { ThreasholdNtc = settings.ThreasholdNtc });

			foreach (PointInfo point in points)
			{
				Dictionary<string, object> values = point.PointResults.Channels[Channel].Values;
				// GetValueOrDefault gives null for a key the calculation did not write, such as a
				// curve of four readings, and the format prints that as empty.
				Console.WriteLine("{0}\tCt {1}\testimation {2}\t{3}", point.Name, values.GetValueOrDefault(ResultNames.Ct),
					values.GetValueOrDefault(ResultNames.Estimation), values.GetValueOrDefault(ResultNames.EstimationDescription));
			}

			return 0;
		}
	}
}
