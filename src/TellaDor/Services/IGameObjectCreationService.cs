/*
 * Looks prefabs up by name and hands them to the callback at once; an unknown name throws instead
 * of calling it. NetCreate instantiates a prefab, spawns the copy on the network server and then
 * passes it to the callback, so both methods call back synchronously.
 */
namespace TellaDor.Services
{
	using System;
	using System.Collections.Generic;
	using UnityEngine;
	using UnityEngine.Networking;

	public interface IGameObjectCreationService
	{
		void GetEntity(string name, Action<GameObject> onLoaded);
		void NetCreate(GameObject prefab, Action<GameObject> onSpawned);
	}

	// Keeps the prefabs by name, in place of asset bundles.
	public class GameObjectCreationService : IGameObjectCreationService
	{
		public readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

		public void GetEntity(string name, Action<GameObject> onLoaded)
		{
			if (!Prefabs.TryGetValue(name, out var prefab))
				throw new ArgumentException("No prefab named " + name);
			onLoaded(prefab);
		}

		public void NetCreate(GameObject prefab, Action<GameObject> onSpawned)
		{
			var spawned = UnityEngine.Object.Instantiate(prefab);
			NetworkServer.Spawn(spawned);
			onSpawned(spawned);
		}
	}
}
