/*
 * A contract for a value bounded by a minimum and a maximum.
 */
namespace TellaDor.Services
{
	public interface ITargetValue
	{
		float MinValue { get; }
		float MaxValue { get; }
	}
}
