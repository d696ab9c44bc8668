namespace CommonLib
{
	using System;
	using System.Diagnostics;

	/// <summary>
	/// Keys of the values that the calculation writes into a channel context.
	/// </summary>
	public static class ResultNames
	{
		public const string Ct = "Ct";
		public const string FluorescenceValues = "FluorescenceValues";
		public const string Estimation = "Estimation";
		public const string EstimationDescription = "EstimationDescription";
		public const string IsDataUnreliable = "IsDataUnreliable";
	}

	public static class ApplicationLogger
	{
		public static void Log(string message)
		{
			Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + message);
		}
	}
}
