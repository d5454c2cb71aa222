namespace TellaDor.Services
{
	using System.Collections;
	using UnityEngine;

	public interface ICoroutineService
	{
		Coroutine StartCoroutine(IEnumerator routine);
		void StopCoroutine(Coroutine routine);
	}

	// Runs the coroutines of objects that are not behaviours.
	public class CoroutineService : MonoBehaviour, ICoroutineService
	{
	}
}
