/*
 * Base for head-tracking services. Subclasses supply centering reset, global initialization and
 * both events, and only they can set the ready flag that callers read.
 */
namespace TellaDor.Services
{
	using UnityEngine;

    public abstract class AbstractHeadTrackingService : IHeadTrackingService
	{	
		private bool _IsServiceReady;		
        public abstract void ResetCentering();        
        public abstract void GlobalInitialization();

        public string ServiceName
		{
			get {
                // The name is the runtime type's full name, so each subclass reports its own.
                return this.GetType().ToString();
			}
		}

        public bool IsServiceReady
        {
            get { return _IsServiceReady; }
            protected set { _IsServiceReady = value; }
        }

        public abstract event ServiceReady OnServiceReady;
        public abstract event ServiceInitializationFailed OnServiceFailed;        
    }
}
