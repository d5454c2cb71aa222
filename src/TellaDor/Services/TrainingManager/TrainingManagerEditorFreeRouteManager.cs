/*
 * Keeps the Training Manager's list of routes. A new route is built through the injected
 * container, initialized at its first point and appended. Awake builds the ground layer mask and a
 * camera. Update advances only the routes that are playing, iterating over a copy of that
 * selection.
 */
namespace TellaDor.Services.TrainingManager
{
	using System.Collections.Generic;
	using System.Linq;
	using RouteCreator;
	using UnityEngine;
	using Zenject;

	// The Training Manager's free routes: it makes them and plays their previews.
	public class TrainingManagerEditorFreeRouteManager : MonoBehaviour
	{
		[Inject] private DiContainer _container;
		public int groundLayerMask;
		public FreeRouteNode _selectedNode;
		public Dictionary<int, FreeRouteLineRenderer> _lineRenderers = new Dictionary<int, FreeRouteLineRenderer>();
		public Camera _cam;
		public List<FreeRouteController> _freeRoutes = new List<FreeRouteController>();

		private void Awake()
		{
			groundLayerMask = 1 << LayerMask.NameToLayer(LayerKeys.GROUND) | 1 << LayerMask.NameToLayer(LayerKeys.SAND_TERRAIN) |
							  1 << LayerMask.NameToLayer(LayerKeys.TERRAIN);
			_cam = new GameObject("TrainingManagerCamera").AddComponent<Camera>();
		}

		public string GenerateName()
		{
			// Starts at count + 1 and counts up past names already in use: with FreeRoute_1 and
			// FreeRoute_3 present, the count is 2, so FreeRoute_3 is tried first and FreeRoute_4
			// is returned.
			var number = _freeRoutes.Count + 1;
			while (_freeRoutes.Any(route => route.routeData.name == "FreeRoute_" + number))
				number++;
			return "FreeRoute_" + number;
		}

		public FreeRouteController CreateFreeRoute(Vector3 initPos)
		{
			var route = _container.Instantiate<FreeRouteController>();
			route.InitCreatedFromFactoryFreeRoute(initPos);
			_freeRoutes.Add(route);
			return route;
		}

		public void SetRouteLineRendererEnabled(FreeRouteController route, bool enabled)
		{
			_lineRenderers[route.routeData.id].gameObject.SetActive(enabled);
		}

		private void Update()
		{
			foreach (var route in _freeRoutes.Where(route => route.IsPlaying).ToList())
				route.Update();
		}
	}
}
