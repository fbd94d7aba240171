/*
 * Keeps the process-wide list of Fiori connections, one per Fiori landscape service, and tracks
 * which one is current. The list is loaded lazily from the landscape on first use, either through
 * Connections or through the lookup helpers. After Init, the configuration's add, rename and
 * delete events keep the list in step with the services. Temporary connections for an ad-hoc URL
 * get an unsaved, invisible service in the default local workspace and are appended to the same
 * list. Instance is the shared runtime that FioriConnection.Connect updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.fioriruntime.core
{
    [ClassInterface(ClassInterfaceType.None)]
    public class FioriRuntime : Runtime
    {
        //lazy loaded connections cache
        private List<Connection> _connections;
        /// <summary>
        /// Events object passed to Init and handed back by GetFoundationEvents; null before Init.
        /// </summary>
        private IRuntimeEvents _runtimeEvents = null;
                
        public static FioriRuntime Instance = new FioriRuntime();

        public override string Name
        {
            get { return "FioriRuntime: SAP NWBC Runtime for SAP Fiori only connections"; }
        }

        /// <summary>
        /// Loads the list on first access; later accesses return the same list, so changes made by
        /// the event handlers persist.
        /// </summary>
        public override List<Connection> Connections
        {
            get
            {
                InitConnectionsFromConfig();

                return _connections;
            }
        }
        /// <summary>
        /// Set by FioriConnection.Connect; null until a connection has connected.
        /// </summary>
        public FioriConnection CurrentConnection { get; internal set; }

        /**
            * Initialize connections cache.
            */
        private void InitConnectionsFromConfig()
        {
            //lazy load
            if (_connections == null)
            {
                _connections = LoadConnections();
            }
        }

        /// <summary>
        /// The list follows configuration changes only after this call; calling it twice subscribes
        /// each handler twice.
        /// </summary>
        public void Init(IRuntimeEvents runtimeEvents)
        {
            _runtimeEvents = runtimeEvents;
            registerEventHandlers(NwbcConfiguration.Instance);
        }

        private void registerEventHandlers(NwbcConfiguration nwbcConfiguration)
        {
            if (nwbcConfiguration != null)
            {
                nwbcConfiguration.ServiceRenamed += EvServiceRenamed;
                nwbcConfiguration.ServiceAdded += EvServiceAdded;
                nwbcConfiguration.ServiceDeleted += EvServiceDeleted;
            }
        }

        private void EvServiceDeleted(ConfigurationObject configurationobject)
        {
            LandscapeServiceFiori service = configurationobject as LandscapeServiceFiori;

            if (service == null)
                return;

            // Get the conn for this service and see there is an active session on it.
            FioriConnection connection = FioriConnectionByService(service);
            // A connection that is still connecting is kept even though its service was deleted.
            if (connection != null &&
                connection.Status.State != ConnectionState.Connecting &&
                _connections.Contains(connection))
            {
                _connections.Remove(connection);
            }
        }

        protected virtual void EvServiceAdded(LandscapeService service)
        {
            LandscapeServiceFiori fiori = service as LandscapeServiceFiori;

            if (fiori == null)
                return;

            // Duplicates are skipped, for example when the list was loaded after the service had
            // already been added.
            FioriConnection existingConnection = FioriConnectionByService(fiori);
            if (existingConnection == null)
            {
                FioriConnection connection = new FioriConnection(
                    this,
                    ConnectionState.Default,
                    ConnectionType.Fiori,
                    fiori);
                _connections.Add(connection);
            }
        }

        public virtual void EvServiceRenamed(LandscapeService service, string oldName, string newName)
        {
            if (!(service is LandscapeServiceFiori))
                return;

            // A null old name is treated as a newly created service, which is named and gets a
            // connection unless one already exists.
            if (oldName == null)
            {
                service.Name = newName;
                FioriConnection connection = new FioriConnection(
                    this,
                    ConnectionState.Default,
                    ConnectionType.Fiori,
                    service);
                // Loads the list first, which may already hold the service.
                if (FioriConnectionByService(service) == null)
                    _connections.Add(connection);
            }
            else
            {
                // Get the conn for this service and update its name
                FioriConnection conn = FioriConnectionByName(oldName);
                // Only the first connection with the old name is renamed; if none is found,
                // nothing changes.
                if (conn != null && conn.LandscapeService != null)
                {
                    conn.LandscapeService.Name = newName;
                }
            }
        }


        private FioriConnection FioriConnectionByService(LandscapeService service)
        {
            InitConnectionsFromConfig();
            // Matches by reference rather than by equal content, so only the exact service object
            // passed finds its connection.
            return _connections.FirstOrDefault(connection => (object)connection.LandscapeService == (object)service) as FioriConnection;
        }
        private FioriConnection FioriConnectionByName(string name)
        {
            InitConnectionsFromConfig();
            // Returns the first match; a match that is not a FioriConnection gives null through
            // the as cast.
            return _connections.FirstOrDefault(connection => connection.Name == name) as FioriConnection;
        }


        public override IRuntimeEvents GetFoundationEvents()
        {
            return _runtimeEvents;
        }

        /// <summary>
        /// reset and loads the connections list from the (Global/Local) service configurations
        /// </summary>
        public override List<Connection> LoadConnections()
        {
            using (new Footprint())
            {
                List<Connection> connections = new List<Connection>();
                // Each call builds new connection objects and leaves the cached list untouched;
                // only the Connections getter stores the result, and only once.
                List<LandscapeServiceFiori> services = Landscape.Instance.GetServices<LandscapeServiceFiori>();
                foreach (LandscapeServiceFiori service in services)
                {
                    FioriConnection connection = new FioriConnection(
                        this,
                        ConnectionState.Default,
                        ConnectionType.Fiori,
                        service);
                    connection.Type = ConnectionType.Fiori;
                    connections.Add(connection);
                }
                return connections;
            }
        }
        /// <summary>
        /// Current connection
        /// </summary>
        public override Connection ActiveConnection()
        {
            return CurrentConnection;
        }
        /**
            * Returns a temporary connection for the given URL, added to the
            * default local workspace and to the connection list.
            *
            * @param uri the URL of the application.
            * @param sapNwbcUrl user, language and client information.
            * @param type the type of connection.
            *
            * @return the temporary connection.
            */
        public Connection CreateTemporaryConnection(Uri uri, SapNwbcUrl sapNwbcUrl, ConnectionType type)
        {
            LandscapeService service = CreateTempLandscapeService(uri, sapNwbcUrl, type);

            WorkspaceNode localWS = LandscapeLocal.Instance.GetOrCreateDefaultWorkspace();
            // The service is added to the default local workspace before the connection is
            // created.
            localWS.AddChildItem(service, true);

            FioriConnection tmpConnection = new FioriConnection(
                this,
                ConnectionState.Loaded,
                type,
                service);

            // Unlike configured connections, this one starts in the Loaded state and is flagged as
            // temporary.
            tmpConnection._isTemporaryConnection = true;
            tmpConnection.Type = type;

            Connections.GetHashCode(); //refresh _connection cache
            // The Connections access above ensures that _connections is loaded before Add.
            _connections.Add(tmpConnection);         
            return tmpConnection;
        }

        private static LandscapeService CreateTempLandscapeService(Uri uri, SapNwbcUrl sapNwbcUrl, ConnectionType type)
        {
            return new LandscapeServiceFiori
            {
                ToBeSaved = false,
                Name = uri.Authority,
                IsInvisible = true,
                Url = uri.GetLeftPart(UriPartial.Path),
                User = sapNwbcUrl.User,
                Language = sapNwbcUrl.Language,
                Client = sapNwbcUrl.AbapClient
            };
        }
    }
}
