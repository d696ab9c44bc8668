namespace CalculationLib
{
	using System.Collections.Generic;

	public enum E_PointType
	{
		Sample,
		Standard,
		NegativeControl,
		PositiveControl
	}

	/// <summary>
	/// Written into the same Estimation value as the grades 0..3, so it follows them.
	/// </summary>
	public enum E_PointState
	{
		NTC = 4
	}

	public class ChannelContext
	{
		public Dictionary<string, object> Values { get; set; } = new Dictionary<string, object>();
	}

	public class PointContext
	{
		public Dictionary<string, ChannelContext> Channels { get; set; } = new Dictionary<string, ChannelContext>();
	}

	public class PointInfo
	{
		/// <summary>
		/// Key of the point's raw values.
		/// </summary>
		public int Position { get; set; }
		public E_PointType PointType { get; set; }
		public string PositionName { get; set; }
		public string Name { get; set; }
		public PointContext PointResults { get; set; }
	}
}
