/*
 * A session on a Fiori node that creates its window-external object on first request and reuses it
 * afterwards.
 */
using com.sap.nw.nwbc.fioriruntime.windowexternal;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.fioriruntime.session
{
    public class SapFioriSession : Session
    {
        private FioriRuntimeWindowExternal _windowExternal = null;

        public SapFioriSession(Node node) : base(node) {}

        /// <summary>
        /// The object is not created under a lock and belongs to this session.
        /// </summary>
        public IWindowExternal WindowExternal
        {
            get
            {
                if (_windowExternal == null)
                {
                    _windowExternal = new FioriRuntimeWindowExternal(this);
                }

                return _windowExternal;
            }
        }
    }
}
