/*
 * Helpers for moving results between points: CopyValue copies one named value into another channel
 * context, adding or overwriting it. CopyPoint copies a point's identifying fields and gives it a
 * new, empty result context.
 */
namespace DeviceDriverLib
{
	using CalculationLib;

	public class DeviceDriverHelper
	{
		public static void CopyValue(CalculationLib.ChannelContext srcContext, CalculationLib.ChannelContext dstContext, string valueName)
		{
			// A value missing from the source leaves the destination unchanged.
			if (srcContext.Values.ContainsKey(valueName))
			{
				if (dstContext.Values.ContainsKey(valueName))
				{
					dstContext.Values[valueName] = srcContext.Values[valueName];
				}
				else
				{
					dstContext.Values.Add(valueName, srcContext.Values[valueName]);
				}
			}
		}

		public static CalculationLib.PointInfo CopyPoint(CalculationLib.PointInfo point)
		{
			var pointCopy = new CalculationLib.PointInfo()
			{
				Position = point.Position,
				PointType = point.PointType,
				PositionName = point.PositionName,
				Name = point.Name,
				PointResults = new PointContext()
			};

			return pointCopy;
		}
	}
}
