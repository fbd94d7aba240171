/*
 * Provides the window.external object for one SapFioriSession. Construction creates the session's
 * FioriEpcmApi and links it back to this object through WindowExternal, along with a JsConsole.
 * Script reaches the epcm object via getPrivateEpcm and the console via console, while lsapi,
 * Intapi and DataContext always return null. Dispose releases the epcm object and drops the
 * session reference, after which epcm, getPrivateEpcm and Session return null.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using com.sap.nw.nwbc.httpruntime.model;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation;
using com.sap.nw.nwbc.browser.windowexternal;
using com.sap.nw.nwbc.browser.windowexternal.implementation;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.displaybag;

using com.sap.nw.nwbc.authoring;
using com.sap.nw.nwbc.browser.com.html;
using com.sap.nw.nwbc.browser.html;
using com.sap.nw.nwbc.fioriruntime.core;
using com.sap.nw.nwbc.fioriruntime.session;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation.EpcmApi;

using com.sap.nw.nwbc.extension_api.datacontext;

using com.sap.nw.nwbc.extension_api.browseroptions;
using com.sap.nw.nwbc.extension_api.tabuuid;

using com.sap.nw.nwbc.extension_api.script;
using com.sap.nw.nwbc.fioriruntime.webview;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation.ShellApi;
using com.sap.nw.nwbc.util.trace;


namespace com.sap.nw.nwbc.fioriruntime.windowexternal.implementation
{
    [Guid("1DB54249-7902-429A-AD4E-0D6F3D9A0AEC")]
    [IDispatchImpl(IDispatchImplType.CompatibleImpl)]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class FioriRuntimeWindowExternal : WindowExternalAbstract
    {
        [ComVisible(false)]
        private IEpcmApi _epcm;
        private readonly IJsConsole _console;
        
        [ComVisible(false)]
        static private int _instanceCounter;
        [ComVisible(false)]
        private readonly int _instanceNumber;

        private SapFioriSession _correspondingSession;

        /// <summary>
        /// Enabled and the instance number are set before the null check, so a constructor that
        /// throws still uses up a counter number.
        /// </summary>
        internal FioriRuntimeWindowExternal(SapFioriSession correspondingSession)
        {
            Enabled = true;
            _instanceNumber = Interlocked.Increment(ref _instanceCounter);
            if (correspondingSession == null)
            {
                throw new ArgumentNullException("correspondingSession");
            }
            // The epcm object is given the full feature set and the session's script executor.
            _epcm = new FioriEpcmApi(Features.NWBCX_SUPPORTS_ALL, correspondingSession.ScriptExecutor);
            _correspondingSession = correspondingSession;
            // Back-reference set after creation so the epcm object can reach its owning
            // window.external.
            _epcm.WindowExternal = this;

            _console = new JsConsole();

        }

        [ComVisible(false)]
        public override void Dispose()
        {
            using (new Footprint())
            {
                // A second Dispose call finds _epcm already null and skips releasing it again.
                if (_epcm != null)
                {
                    _epcm.Dispose();
                    _epcm = null;
                }
                _correspondingSession = null;
            }
        }

        [ComVisible(true)]
        public override IEpcmApi getPrivateEpcm()
        {
            using (new Footprint(null, " window.external=", ToString()))
            {
                return _epcm;
            }
        }

        [ComVisible(false)]
        public override Session Session => _correspondingSession;

        /// <summary>
        /// Hidden from COM despite its dispatch id, so COM callers obtain the epcm object through
        /// getPrivateEpcm instead.
        /// </summary>
        [ComVisible(false)]
        [DispIdAttribute(100)]
        public override IEpcmApi epcm => _epcm;

        [DispIdAttribute(101)]
        public override ILShapeApi lsapi => null;

        [DispIdAttribute(102)]
        public override IInternalApi Intapi => null;

        [DispIdAttribute(112)]
        public override IDataContext DataContext => null;


        /// <summary>
        /// Created once in the constructor and not released by Dispose, so it remains available
        /// after disposal.
        /// </summary>
        public override IJsConsole console => _console;

        public override string ToString()
        {
            return "FioriRuntimeWindowExternal#" + _instanceNumber;
        }
    }
}
