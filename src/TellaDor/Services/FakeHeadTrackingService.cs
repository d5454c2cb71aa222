/*
 * Head-tracking service with no device behind it. Centering does nothing, and initialization marks
 * it ready at once.
 */
namespace TellaDor.Services
{
    using UnityEngine;

    public class FakeHeadTrackingService : AbstractHeadTrackingService
    {
        public override event ServiceReady OnServiceReady;
        public override event ServiceInitializationFailed OnServiceFailed;

        public override void ResetCentering()
        {      
        }        

        public override void GlobalInitialization()
        {
            // Readiness is set before the event fires, so handlers checking IsServiceReady see
            // true.
            IsServiceReady = true;
            if (OnServiceReady != null)
                OnServiceReady(this);           
        }
    }
}
