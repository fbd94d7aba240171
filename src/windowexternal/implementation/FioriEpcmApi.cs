/*
 * Serves as the COM-visible epcm object that page script in a Fiori view calls through
 * window.external. It reports a fixed feature-bit string and interface version, and turns logoff
 * and navigation requests into events on the FioriRuntime foundation events. Navigation checks the
 * target, settles the open mode, rebases relative paths onto the active connection's host and
 * wraps the result in a node and navigation context before raising OnNavigate. Each instance draws
 * a number from a static counter shared by all instances, and ToString uses it to tell instances
 * apart.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using com.sap.nw.nwbc.browser.com.model;

using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.dialog;
using com.sap.nw.nwbc.fioriruntime.core;
using com.sap.nw.nwbc.fioriruntime.webview;
using com.sap.nw.nwbc.httpruntime.model;
using com.sap.nw.nwbc.httpruntime.model.feature;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation.EpcmApi;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation.ShellApi;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.fioriruntime.windowexternal.implementation
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class FioriEpcmApi : IEpcmApi, IDisposable, ICloneable
    {
        /// <summary>
        /// Shared by all instances; the Interlocked update keeps numbers distinct even when
        /// instances are created on several threads.
        /// </summary>
        [ComVisible(false)]
        static private int _instanceCounter;
        [ComVisible(false)]
        protected readonly int _instanceNumber;

        public FioriEpcmApi(Features features, ScriptExecutor scriptExecutor)
        {

            // Interlocked.Increment returns the incremented value, so the first instance gets 1,
            // the second 2, and so on.
            _instanceNumber = Interlocked.Increment(ref _instanceCounter);
        }

        [ComVisible(false)]
        public void Dispose()
        {
        }

        public object Clone()
        {
            // MemberwiseClone is shallow, so the copy keeps the same _instanceNumber and shares
            // the WindowExternal reference with the original.
            return MemberwiseClone();
        }

        #region INITIALIZE_INTERFACE

        /// <summary>
        /// Sets two flags, native SAP GUI navigation and FLP logout, and returns whatever string
        /// form FeatureBits.ToString produces for them.
        /// </summary>
        public string getNwbcFeatureBits()
        {
            var bits = new FeatureBits();
            bits.Set(FeatureBits.NWBC_NATIVE_SAPGUI_NAV);
            bits.Set(FeatureBits.NWBC_FLP_LOGOUT);
            return bits.ToString();
        }

        public string dalNameSpace { get; private set; }

        public object dal { get; private set; }

        public IDSM dsm { get; private set; }

        public int OTHER { get; private set; }

        public int MSIE { get; private set; }

        public int NETSCAPE { get; private set; }

        public int MOZILLA { get; private set; }

        public int OPERA { get; private set; }

        public int NOKIA { get; private set; }

        public int UP { get; private set; }

        public int ERICSSON { get; private set; }

        public int MSPIE { get; private set; }

        public int PALM { get; private set; }

        /// <summary>
        /// Reports a constant interface version of 6 to callers.
        /// </summary>
        public int getVersion()
        {
            return 6;
        }

        #endregion

        /// <summary>
        /// Set by FioriRuntimeWindowExternal right after it creates this object, giving the API a
        /// path back to its owner.
        /// </summary>
        public WindowExternalAbstract WindowExternal { get; set; }

        public override string ToString()
        {
            return "FioriEpcmApi#" + _instanceNumber;
        }

        public void doLogOff(String logOffUrl)
        {
            using (new Footprint())
            {

                // trigger event
                // Logoff is raised as a runtime event; the URL is passed through unchecked and the
                // handler decides what to do with it.
                FioriRuntime.Instance.GetFoundationEvents().EvDemandLogOff(logOffUrl);
            }
        }

        /// <summary>
        /// Returns false for an unset target, for a transaction target without the required SAP
        /// GUI, or when there is no active connection, and true once OnNavigate has been raised;
        /// the optional parameters let script callers leave trailing arguments out.
        /// </summary>
        public bool doNavigate(String target, Object mode0 = null, Object winFeatures = null, Object winName = null, Object history = null, Object targetTitle = null, Object context = null, Object postBodyObj = null)
        {
            using(new Footprint())
            {
                // validate if given target is of the desired type
                if (!target.IsSet())
                {
                    return false;
                }

                // Targets containing the transaction view prefix can only be opened when the
                // required SAP GUI version is installed.
                if (target.Contains(CfgUtil.EpFlpTransactionViewPrefix) && !SapguiEnvironment.IsRequiredSapguiVersionInstalled)
                {
                    return false;
                }

                // parse mode
                EpcmNavMode mode = EnumExtensionMethods.Parse(EpcmNavMode.NEW_TAB, mode0);

                // Any mode other than NEW_TAB that arrives without window features is forced to
                // NEW_WINDOW, while a NEW_TAB request keeps its mode whether or not features are
                // given.
                if ((mode != EpcmNavMode.NEW_TAB) && (winFeatures == null))
                {
                    // without window features anything but a new tab opens in a new window
                    mode = EpcmNavMode.NEW_WINDOW;
                }

                if (winName != null)
                {
                    // Example: "DefaultExternal" becomes "WIDDefaultExternal" followed by the
                    // current UTC tick count, and an empty name becomes "WID" plus the ticks.
                    if ("".Equals(winName) || "DefaultExternal".Equals(winName))
                    {
                        // make winName unique
                        winName = "WID" + winName + DateTime.UtcNow.Ticks;
                    }
                }

                Connection conn = FioriRuntime.Instance.ActiveConnection();
                if (conn != null)
                {
                    Uri uri = new Uri(conn.Url);
                    String url = uri.Scheme + "://" + uri.Host + ":" + uri.Port;
                    if (target.StartsWith("/"))
                    {
                        // do not allow to switch the system
                        target = url + target;
                    }
                    // Example: SAP GUI#QL:*ST70
                    String tabTitle = "QL:" + new SapguiUrl(target).Transaction;
                    // The node is bound to the active connection, labelled "SAP GUI" with the QL
                    // tab title, and typed as a Fiori view.
                    var node = new MutableNode(conn, "SAP GUI", tabTitle, target, CanvasAppType.FIORI_VIEW);
    
                    // trigger open node
                    var navContext = new NavigationContext(node);

                    // set the navigation target
                    navContext.NavigationMode = mode.ToLsapiNavMode();
                    
                    // trigger event
                    FioriRuntime.Instance.GetFoundationEvents().OnNavigate(navContext);
                }
                else
                {
                    return false;
                }
                return true;
            }
        }
    }
}
