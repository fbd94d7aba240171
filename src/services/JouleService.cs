/*
 * Exposes the active connection's Joule bootstrap and bridge values by forwarding each property to
 * that connection's JouleBridge, which is looked up again on every access. When the active
 * connection is not a FioriConnection or has no bridge, each string property returns null and
 * IsJouleBootstrapInfoAvailable returns false.
 */
using System.Text.Json;
using com.sap.nw.nwbc.fioriruntime.core;
using com.sap.nw.nwbc.fioriruntime.joule;
using com.sap.nw.nwbc.model.configuration;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.fioriruntime.services
{
	public class JouleService : IJouleService
	{
		[Inject]
		internal IConnectionService ConnectionService { get; set; }

		public string JouleBootstrapInfoScript 
		{
			get
            {
				return ActiveJouleBridge?.JouleBootstrapInfoScript;
			}
		}
		public bool IsJouleBootstrapInfoAvailable 
		{
			get
            {
				return ActiveJouleBridge?.IsJouleBootstrapInfoAvailable ?? false;
			}
		}
        public string WebClientBridgeScript
        {
            get
            {
                return ActiveJouleBridge?.WebClientBridgeScript;
            }
        }
        public string WebClientBridgeUrl
        {
            get
            {
                return ActiveJouleBridge?.WebClientBridgeUrl;
            }
        }
        public string StandaloneJouleUrl
        {
            get
            {
                return ActiveJouleBridge?.StandaloneJouleUrl;
            }
        }

        private JouleBridge ActiveJouleBridge
        {
            get
            {
                // The as cast yields null for any other connection type and for a null
                // ActiveConnection, which the properties above turn into null or false.
                return (ConnectionService.ActiveConnection as FioriConnection)?.JouleBridge;
            }
        }

    }
}
