/*
 * Holds XML-serializable calculation settings and a helper that turns one channel's raw per-cycle
 * fluorescence into a Ct, a normalized curve, an integer estimate and a text description, all
 * written into a ChannelContext. NormalizeData fills zero readings and runs the LMProcessor fit.
 * It then picks between the plain and corrected Ct and builds the curve, and finally adjusts the
 * estimate with a rise rule over the raw values. NtcFilter and AddCtValues work across many points
 * and touch only channels that already hold FluorescenceValues, as NormalizeData writes. Both
 * compare each point's largest five-cycle rise with the largest among all those points.
 */
namespace DeviceDriverLib
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.IO;
	using System.Xml.Serialization;
	using System.Security.Cryptography.X509Certificates;

	using MinLMProcessor;
	using CommonLib;

	public abstract class CalculationSettings
	{
		/// <summary>
		/// Serializers are cached per type full name, so each settings type builds its
		/// XmlSerializer once; every access goes through SerializerSync.
		/// </summary>
		private static Dictionary<string, XmlSerializer> SerializerCache = new Dictionary<string, XmlSerializer>();
		private static object SerializerSync = new object();

		private static XmlSerializer GetSerializer(Type t)
		{
			// The lock covers both the lookup and the Add, so two threads cannot both add the same
			// key, which would make Add throw.
			lock (SerializerSync)
			{
				if (!SerializerCache.ContainsKey(t.FullName))
				{
					SerializerCache.Add(t.FullName, new XmlSerializer(t));
				}

				return SerializerCache[t.FullName];
			}
		}

		public LMProcessor.ProcessingParams ProcessingParams { get; set; }
		public bool IsUseCtCorrectionData { get; set; }
		public bool IsCalculateThreasholdNtc { get; set; }
		public double ThreasholdNtc { get; set; }
		public MRParameters MRParameters { get; set; }

		/// <summary>
		/// Fills every nested parameter object, so a new instance never holds null
		/// ProcessingParams, EstimationParams, AccuracyParams or MRParameters.
		/// </summary>
		public CalculationSettings()
		{
			ProcessingParams = new LMProcessor.ProcessingParams();
			ProcessingParams.EstimationParams = new LMProcessor.EstimationParams();
			ProcessingParams.AccuracyParams = new LMProcessor.AccuracyParams();
			MRParameters = new MRParameters();
		}

		/// <summary>
		/// Returns null on any failure, such as malformed XML, a root element for another type, or
		/// a null string (StringReader throws inside the try).
		/// </summary>
		public static T CreateFromString<T>(string xmlString) where T : CalculationSettings
		{
			XmlSerializer xmlSerializer = GetSerializer(typeof(T));

			try
			{
				using (var reader = new StringReader(xmlString))
				{
					return (T)xmlSerializer.Deserialize(reader);
				}
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Serializes with the runtime type, so properties of the derived settings class are
		/// included in the XML.
		/// </summary>
		public override string ToString()
		{
			XmlSerializer serializer = new XmlSerializer(GetType());

			StringBuilder stringBuilder = new StringBuilder();

			using (var sw = new System.IO.StringWriter(stringBuilder))
			{
				serializer.Serialize(sw, this);
				return stringBuilder.ToString();
			}
		}
	}

	public class MRParameters
	{
		public double Delta { get; set; }
		public int CyclesCount { get; set; }
		public int AveragedValuesCount { get; set; }
		public bool IsRegionLimited { get; set; }
		public double RegionMin { get; set; }
		public double RegionMax { get; set; }
	}

	public class DataProcessingHelper
	{
		public enum DeviceType
		{
			Rotor,
			Plate
		}

		public class NormalizeDataParams
		{
			public DeviceType DeviceType { get; set; }
			public LMProcessor.ProcessingParams ProcessingParams { get; set; }
			public bool IsUseCtCorrectionData { get; set; }
			public MRParameters MRParameters { get; set; }
		}

		/// <summary>
		/// Treats the readings as reliable and asks for exactly as many output cycles as there are
		/// raw values (0 when the array is null).
		/// </summary>
		public static void NormalizeData(double[] rawFluorData, CalculationLib.E_PointType pointType, CalculationLib.ChannelContext channelContext,
			NormalizeDataParams parameters)
		{
			NormalizeData(rawFluorData, false, rawFluorData == null ? 0 : rawFluorData.Length, pointType, channelContext, parameters);
		}

		public static void NormalizeData(double[] rawFluorData, bool isUnreliableRawValues, int cyclesCountNeeded, CalculationLib.E_PointType pointType, 
			CalculationLib.ChannelContext channelContext, NormalizeDataParams parameters)
		{
			// Only interior zeros are replaced, and each one uses the already corrected left
			// neighbour. For example, [5,0,0,9] becomes [5,2.5,5.75,9]. The first and last values
			// are never changed.
			for (int i = 1; rawFluorData != null && i < rawFluorData.Count() - 1; i++)
				if (rawFluorData[i] == 0)
				{
					rawFluorData[i] = (rawFluorData[i - 1] + rawFluorData[i + 1]) / 2;
					ApplicationLogger.Log(" Raw zero value corrected: was 0, changed to " + rawFluorData[i]);
				}

			// With no data, only Ct is set to NaN; other keys in the context keep whatever they
			// held.
			if (rawFluorData == null || rawFluorData.Length == 0)
			{
				if (channelContext.Values.ContainsKey(ResultNames.Ct))
					channelContext.Values[ResultNames.Ct] = double.NaN;
				else
					channelContext.Values.Add(ResultNames.Ct, double.NaN);
			}
			else
			{
				// Cycle numbers are 1-based, so raw index k becomes the point X = k+1 and valid Ct
				// values lie in [1, length].
				double pointFrom = 1;
				double pointTo = rawFluorData.Length;


				string estimationDescription = string.Empty;

				List<LMProcessor.Pt> rawPts = new List<LMProcessor.Pt>();

				double tempPointIndex = pointFrom;
				foreach (double fluorValue in rawFluorData)
				{
					LMProcessor.Pt pt;
					pt.X = tempPointIndex;
					pt.Y = fluorValue;

					tempPointIndex++;
					rawPts.Add(pt);
				}

				LMProcessor.Result lmResult = LMProcessor.Process(rawPts.ToArray(), parameters.ProcessingParams);
                // A null fit result leaves channelContext untouched, so results from an earlier
                // run stay in place.
                if(lmResult == null)
                    return;

				double Ct = lmResult.CalculationResult.Ct;

				if (lmResult.CtCorrectionResult != null)
				{
					// The corrected Ct wins if the plain Ct is outside [1, length] or the
					// corrected Ct is inside it. With 40 cycles, plain 12.3 and corrected 12.8
					// give 12.8, and plain 45 with corrected 50 gives 50.
					if (lmResult.CalculationResult.Ct < pointFrom || lmResult.CalculationResult.Ct > pointTo || 
						(lmResult.CtCorrectionResult.Ct >= pointFrom && lmResult.CtCorrectionResult.Ct <= pointTo))
					{
						Ct = lmResult.CtCorrectionResult.Ct;
					}

					// When correction data is not used, a correction fit whose R is below
					// RCorrBorderValue is rejected and the plain Ct is restored.
					if (!parameters.IsUseCtCorrectionData)
						if (lmResult.CtCorrectionResult.R < parameters.ProcessingParams.RCorrBorderValue)
						{
							Ct = lmResult.CalculationResult.Ct;
						}
				}

				Ct = Math.Round(Ct, 2);

				LMProcessor.CalculationResult calcResult = lmResult.CalculationResult;

				// This flag only decides which fit supplies the estimate and the curve; the Ct
				// choice above is made separately.
				if (parameters.IsUseCtCorrectionData)
					if (lmResult.CtCorrectionResult != null)
					{
						calcResult = lmResult.CtCorrectionResult;
						estimationDescription = AddDescription(estimationDescription, "Corrected");
					}

				double[] normalizedFluorData = null;
				int estimate = (int)calcResult.EstimationResult.Estimation;
				estimationDescription = AddDescription(estimationDescription, calcResult.EstimationResult.Description);

				// With the expected cycle count, the fit's own normalized points are used.
				// Otherwise the fitted coefficients are evaluated at cycles 1..cyclesCountNeeded.
				// The Rotor formula also takes the raw value at index CuttedPointsCount.
				if (rawFluorData.Length == cyclesCountNeeded)
				{
					if (parameters.DeviceType == DeviceType.Rotor)
						normalizedFluorData = calcResult.NormalizedDataForRotor.Select(o => o.Y).ToArray();
					if (parameters.DeviceType == DeviceType.Plate)
						normalizedFluorData = calcResult.NormalizedDataForPlate.Select(o => o.Y).ToArray();
				}
				else
				{
					List<double> normalizedFluorDataList = new List<double>();

					for (double xx = pointFrom; xx < pointFrom + cyclesCountNeeded; xx++)
					{
						if (parameters.DeviceType == DeviceType.Rotor)
							normalizedFluorDataList.Add(LMProcessor.FNormalizationForRotor(calcResult.Coeffs, xx, rawFluorData[lmResult.CuttedPointsCount]));

						if (parameters.DeviceType == DeviceType.Plate)
							normalizedFluorDataList.Add(LMProcessor.FNormalizationForPlate(calcResult.Coeffs, xx));
					}

					normalizedFluorData = normalizedFluorDataList.ToArray();
				}

				// The rise rule runs only for a numeric Ct inside [1, length]; otherwise the
				// estimate from the fit is kept as is.
				if (!double.IsNaN(Ct) && Ct >= pointFrom && Ct <= pointTo)
				{
					int mrPointFrom = 1;
					int mrPointTo = rawFluorData.Length;

					// The window is [floor(Ct-RegionMin), ceil(Ct+RegionMax)] clamped to [1,
					// length]. For example, Ct 20.4 with RegionMin 5 and RegionMax 3 gives cycles
					// 15..24.
					if (parameters.MRParameters.IsRegionLimited)
					{
						mrPointFrom = (int)Math.Floor(Ct - parameters.MRParameters.RegionMin);
						mrPointTo = (int)Math.Ceiling(Ct + parameters.MRParameters.RegionMax);

						if (mrPointFrom < 1)
							mrPointFrom = 1;

						if (mrPointTo > rawFluorData.Length)
							mrPointTo = rawFluorData.Length;
					}

					int mrAveragedPointsLeftCount = parameters.MRParameters.AveragedValuesCount;
					if (mrAveragedPointsLeftCount <= 0)
						mrAveragedPointsLeftCount = 1;

					// These bounds leave k points on each side of i. With mrPointFrom 1 and k 3, i
					// runs over 0-based indices 2..length-4, so the sums read indices 0..length-1.
					int mrRaisedCycleFrom = mrPointFrom + mrAveragedPointsLeftCount - 1;
					int mrRaisedCycleTo = mrPointTo - mrAveragedPointsLeftCount;

					List<double> mrRawValues = new List<double>();

					int mrCurrentCyclesEqualOrGreaterThanDelta = 0;
					int mrStartCycleInMr = -1;
					bool mrRaisedMoreRuleIsTrue = false;

					for (int i = mrRaisedCycleFrom - 1; i <= mrRaisedCycleTo - 1; i++)
					{
						double mrRawValue = 0;

						if (parameters.DeviceType == DeviceType.Rotor)
						{
							double mrNextValues = 0;
							double mrPrevValues = 0;

							// Rotor uses the relative rise: the mean of the next k values over the
							// mean of the last k (ending at i), minus 1. A previous mean of 100
							// and a next mean of 112 give 0.12.
							for (int j = i + 1; j <= i + parameters.MRParameters.AveragedValuesCount; j++)
								mrNextValues += rawFluorData[j];

							for (int j = i - parameters.MRParameters.AveragedValuesCount + 1; j <= i; j++)
								mrPrevValues += rawFluorData[j];

							mrRawValue = (mrNextValues / parameters.MRParameters.AveragedValuesCount) / (mrPrevValues / parameters.MRParameters.AveragedValuesCount) - 1;
						}


						if (parameters.DeviceType == DeviceType.Plate)
						{
							// Plate uses the absolute step between consecutive raw values.
							mrRawValue = rawFluorData[i + 1] - rawFluorData[i];
						}

						mrRawValues.Add(mrRawValue);

						// Counts consecutive values at or above Delta, and any smaller value
						// resets the run. Reaching CyclesCount marks the rule as met and ends the
						// scan.
						if (mrRawValue >= parameters.MRParameters.Delta)
						{
							mrCurrentCyclesEqualOrGreaterThanDelta++;

							if (mrStartCycleInMr == -1)
								mrStartCycleInMr = mrRawValues.Count - 1;

							if (mrCurrentCyclesEqualOrGreaterThanDelta == parameters.MRParameters.CyclesCount)
							{
								mrRaisedMoreRuleIsTrue = true;
								break;
							}
						}
						else
						{
							mrCurrentCyclesEqualOrGreaterThanDelta = 0;
							mrStartCycleInMr = -1;
						}
					}

					// A met rule lowers the estimate by one from 3 or 2, noted "MP+". Otherwise it
					// is noted "MP(+)" with no change. A failed rule raises 0 or 1 by one, noted
					// "MP-", and otherwise "MP(-)".
					if (mrRaisedMoreRuleIsTrue)
					{
						if (estimate == 3)
						{
							estimate = 2;
							estimationDescription = AddDescription(estimationDescription, "MP+");
						}
						else if (estimate == 2)
						{
							estimate = 1;
							estimationDescription = AddDescription(estimationDescription, "MP+");
						}
						else
						{
							estimationDescription = AddDescription(estimationDescription, "MP(+)");
						}
					}
					else
					{
						if (estimate == 0)
						{
							estimate = 1;
							estimationDescription = AddDescription(estimationDescription, "MP-");
						}
						else if (estimate == 1)
						{
							estimate = 2;
							estimationDescription = AddDescription(estimationDescription, "MP-");
						}
						else
						{
							estimationDescription = AddDescription(estimationDescription, "MP(-)");
						}
					}


					// Without correction data, an estimate still at 0 moves to 1 when plain and
					// corrected Ct differ by more than 4 cycles. For example, 18.0 and 23.5 differ
					// by 5.5.
					if (!parameters.IsUseCtCorrectionData)
						if (estimate == 0 && lmResult.CtCorrectionResult != null)
						{
							if (Math.Abs(lmResult.CalculationResult.Ct - lmResult.CtCorrectionResult.Ct) > 4)
							{
								estimate = 1;
								estimationDescription = AddDescription(estimationDescription, "dCt>4");
							}
						}
				}

				// Estimate 3 blanks the result: Ct becomes NaN and every normalized value is
				// zeroed.
				if (estimate == 3)
				{
					Ct = double.NaN;
					for (int i = 0; i < normalizedFluorData.Length; i++)
						normalizedFluorData[i] = 0;
				}

				// Each of the five result keys is overwritten if present and added otherwise.
				if (channelContext.Values.ContainsKey(ResultNames.Ct))
					channelContext.Values[ResultNames.Ct] = Ct;
				else
					channelContext.Values.Add(ResultNames.Ct, Ct);

				if (channelContext.Values.ContainsKey(ResultNames.FluorescenceValues))
					channelContext.Values[ResultNames.FluorescenceValues] = normalizedFluorData;
				else
					channelContext.Values.Add(ResultNames.FluorescenceValues, normalizedFluorData);

				if (channelContext.Values.ContainsKey(ResultNames.Estimation))
					channelContext.Values[ResultNames.Estimation] = estimate;
				else
					channelContext.Values.Add(ResultNames.Estimation, estimate);

				if (channelContext.Values.ContainsKey(ResultNames.EstimationDescription))
					channelContext.Values[ResultNames.EstimationDescription] = estimationDescription;
				else
					channelContext.Values.Add(ResultNames.EstimationDescription, estimationDescription);

				if (channelContext.Values.ContainsKey(ResultNames.IsDataUnreliable))
					channelContext.Values[ResultNames.IsDataUnreliable] = isUnreliableRawValues;
				else
					channelContext.Values.Add(ResultNames.IsDataUnreliable, isUnreliableRawValues);
			}
		}

		public class NtcDataParameters
		{
			public double ThreasholdNtc { get; set; }
			public int CuttedPointsMaxCount { get; set; }
		}

		/// <summary>
		/// Returns the largest rise over 5 steps, values[i+5]-values[i], for i from 5 to length-6.
		/// For example, values[5]=100 and values[10]=160 give 60. The result stays 0 for falling
		/// curves or arrays of 10 or fewer values.
		/// </summary>
		private static double FindMaxAmp(double[] sourceValues)
		{
			double maxAmp = 0;
			int nominal = 5;

			for (int i = nominal; i < sourceValues.Length - nominal; i++)
			{
				if (maxAmp < (sourceValues[i + nominal] - sourceValues[i]))
				{
					maxAmp = sourceValues[i + nominal] - sourceValues[i];
				}
			}

			return maxAmp;
		}

		/// <summary>
		/// Shifts Ct for each eligible point not marked NTC by log2(largest amplitude / this
		/// point's amplitude) rounded to 2 places, plus AddCtValue rounded. With amplitudes 800 and
		/// 200 and AddCtValue 0.5, Ct 20 becomes 22.5. rawValues must contain every eligible
		/// point's Position, and a point with Ct must also hold Estimation, because it is read with
		/// an int cast.
		/// </summary>
		public static void AddCtValues(Dictionary<int, double[]> rawValues, List<CalculationLib.PointInfo> points, string channelName, NtcDataParameters parameters,double AddCtValue)
		{
			List<double> maxAmpForPoints = new List<double>();

			foreach (CalculationLib.PointInfo point in points)
			{
				if (point.PointResults == null || point.PointResults.Channels == null || !point.PointResults.Channels.ContainsKey(channelName)
					|| !point.PointResults.Channels[channelName].Values.ContainsKey(ResultNames.FluorescenceValues))
					continue;

				var rawValue = rawValues[point.Position];

				maxAmpForPoints.Add(FindMaxAmp(rawValue));
			}

			double maxAmpAmongAllPoints = 0.0;

			// With no eligible points the maximum stays 0.
			if (maxAmpForPoints.Count > 0)
				maxAmpAmongAllPoints = maxAmpForPoints.Max();


			foreach (CalculationLib.PointInfo point in points)
			{
				if (point.PointResults == null || point.PointResults.Channels == null || !point.PointResults.Channels.ContainsKey(channelName)
					|| !point.PointResults.Channels[channelName].Values.ContainsKey(ResultNames.FluorescenceValues))
					continue;

				if (point.PointResults.Channels[channelName].Values.ContainsKey(ResultNames.Ct))
					if ((int)point.PointResults.Channels[channelName].Values[ResultNames.Estimation] != (int)CalculationLib.E_PointState.NTC)
						point.PointResults.Channels[channelName].Values[ResultNames.Ct] = (double)point.PointResults.Channels[channelName].Values[ResultNames.Ct] +
						  Math.Round(Math.Log(maxAmpAmongAllPoints / FindMaxAmp(rawValues[point.Position]), 2), 2) + Math.Round(AddCtValue, 2);
			}
		}

		/// <summary>
		/// Marks as NTC each point whose amplitude, as a percentage of the largest, is below
		/// ThreasholdNtc. For example, 40 out of 800 is 5%, which fails a threshold of 10. For such
		/// points the stored normalized array is zeroed in place, Ct becomes NaN and the reason is
		/// appended to the description.
		/// </summary>
		public static void NtcFilter(Dictionary<int, double[]> rawValues, List<CalculationLib.PointInfo> points, string channelName, NtcDataParameters parameters)
		{
			Dictionary<int, double> maxAmpForPoints = new Dictionary<int, double>();

			foreach (CalculationLib.PointInfo point in points)
			{
				if (point.PointResults == null || point.PointResults.Channels == null || !point.PointResults.Channels.ContainsKey(channelName)
					|| !point.PointResults.Channels[channelName].Values.ContainsKey(ResultNames.FluorescenceValues))
					continue;

				var rawValue = rawValues[point.Position];

				// Dictionary.Add throws if two eligible points share a Position.
				maxAmpForPoints.Add(point.Position, FindMaxAmp(rawValue));
			}

			if (maxAmpForPoints.Count == 0)
				return;

			double maxAmpAmongAllPoints = maxAmpForPoints.Select(o => o.Value).Max();

			foreach (CalculationLib.PointInfo point in points)
			{
				if (point.PointResults == null || point.PointResults.Channels == null || !point.PointResults.Channels.ContainsKey(channelName)
					|| !point.PointResults.Channels[channelName].Values.ContainsKey(ResultNames.FluorescenceValues))
					continue;

				var normalizedValue = (double[])point.PointResults.Channels[channelName].Values[ResultNames.FluorescenceValues];

				// If every amplitude is 0, this is 0/0 = NaN, and the comparison below is false,
				// so no point is filtered.
				var NtcValue = (maxAmpForPoints[point.Position] * 100) / maxAmpAmongAllPoints;


				if (NtcValue < parameters.ThreasholdNtc)
				{
					for (int i = 0; i < normalizedValue.Length; i++)
						normalizedValue[i] = 0;

					if (point.PointResults.Channels[channelName].Values.ContainsKey(ResultNames.Ct))
						point.PointResults.Channels[channelName].Values[ResultNames.Ct] = double.NaN;
					else
						point.PointResults.Channels[channelName].Values.Add(ResultNames.Ct, double.NaN);

					if (point.PointResults.Channels[channelName].Values.ContainsKey(ResultNames.Estimation))
						point.PointResults.Channels[channelName].Values[ResultNames.Estimation] = (int)CalculationLib.E_PointState.NTC;
					else
						point.PointResults.Channels[channelName].Values.Add(ResultNames.Estimation, (int)CalculationLib.E_PointState.NTC);

					string estimationDescription = "NTC: " + NtcValue.ToString() + " < " + parameters.ThreasholdNtc.ToString();
					if (point.PointResults.Channels[channelName].Values.ContainsKey(ResultNames.EstimationDescription))
					{
						string existedDescription = (string)point.PointResults.Channels[channelName].Values[ResultNames.EstimationDescription];
						existedDescription = AddDescription(existedDescription, estimationDescription);
						point.PointResults.Channels[channelName].Values[ResultNames.EstimationDescription] = existedDescription;
					}
					else
						point.PointResults.Channels[channelName].Values.Add(ResultNames.EstimationDescription, estimationDescription);
				}
			}
		}

		/// <summary>
		/// Joins fragments with "; ", so "A" and "B" give "A; B". An empty or null side returns the
		/// other one unchanged.
		/// </summary>
		public static string AddDescription(string str,string description)
		{
			if (string.IsNullOrEmpty(str))
				return description;

			if (string.IsNullOrEmpty(description))
				return str;

			return string.Format("{0}; {1}", str, description);
		}
	}
}
