namespace Proline.CommonUtils.Extensions;

public static class ObjectExtensions
{
	/// <summary>True when the value equals one of the given values.</summary>
	public static bool In<T>(this T value, params T[] values) => values.Contains(value);
}
