using System;
using Ralvaria.Util;

namespace Monitoring
{
	public static class MathUtil
	{
		/// <summary>
		/// True when low &lt; value &lt; high; both ends are outside, so a trapezoid edge adds
		/// nothing at its corners.
		/// </summary>
		public static bool IsInRange<T>(T value, T low, T high) where T : IComparable<T>
		{
			return value.CompareTo(low) > 0 && value.CompareTo(high) < 0;
		}
		
		/// <summary>
		/// True when low &lt;= value &lt;= high; both ends are inside.
		/// </summary>
		public static bool IsBetween<T>(T value, T low, T high) where T : IComparable<T>
		{
			return value.IsBetween<T>(low, high);
		}
		
		public static double Log(double value)
		{
			return Math.Log(value);
		}
		
		public static double Exp(double value)
		{
			return Math.Exp(value);
		}
	}
}
