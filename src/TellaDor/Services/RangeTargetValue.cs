/*
 * A target value given as a fixed range, set once in the constructor and read-only afterwards.
 */
namespace TellaDor.Services
{
	using UnityEngine;
	using Sirenix.OdinInspector;
	using Sirenix.Serialization;

	public class RangeTargetValue : ITargetValue
	{
		private float _minValue;
		private float _maxValue;

		/// <summary>
		/// The bounds are stored as passed, with no check that minValue is not above maxValue.
		/// </summary>
		public RangeTargetValue(float minValue, float maxValue)
		{
			_minValue = minValue;
			_maxValue = maxValue;
		}

		public float MinValue { get { return _minValue; } }
		public float MaxValue { get { return _maxValue; } }
	}
}
