namespace TellaDor.Services
{
	using System;
	using VehicleDynamics;

	public interface IVehicleService
	{
		Vehicle MainVehicle { get; }
		void SubscribeVehicleReady(Action onVehicleReady);
	}

	// Calls the subscribers when the main vehicle is set, and a later subscriber at once.
	public class VehicleService : IVehicleService
	{
		private Vehicle _mainVehicle;
		private event Action VehicleReady;

		public Vehicle MainVehicle
		{
			get { return _mainVehicle; }
			set
			{
				_mainVehicle = value;
				VehicleReady?.Invoke();
			}
		}

		public void SubscribeVehicleReady(Action onVehicleReady)
		{
			VehicleReady += onVehicleReady;
			if (_mainVehicle != null)
				onVehicleReady();
		}
	}
}
