/*
 * A head-tracking service contract that reports readiness and failure through events and can reset
 * its centering.
 */
namespace TellaDor.Services
{
	public delegate void ServiceReady(IHeadTrackingService service);
	public delegate void ServiceInitializationFailed(IHeadTrackingService service);

	public interface IHeadTrackingService
	{
		string ServiceName { get; }
		bool IsServiceReady { get; }
		event ServiceReady OnServiceReady;
		event ServiceInitializationFailed OnServiceFailed;
		void ResetCentering();
		void GlobalInitialization();
	}
}
