using System;

namespace Ralvaria.Util
{
	public static class ComparableExtensions
	{
		/// <summary>
		/// True when lower &lt;= value &lt;= upper; both ends count as inside.
		/// </summary>
		public static bool IsBetween<T>(this T value, T lower, T upper) where T : IComparable<T>
		{
			return value.CompareTo(lower) >= 0 && value.CompareTo(upper) <= 0;
		}
	}
}
