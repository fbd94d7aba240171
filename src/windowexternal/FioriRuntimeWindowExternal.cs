/*
 * Exposes a COM-visible object that a page reaches as window.external, giving the scripts of one
 * Fiori session its EPCM API through getPrivateEpcm. The constructor builds that API around the
 * session's script executor and links it back to this object. After Dispose, getPrivateEpcm,
 * Session and ManageTabByScriptAPI return null. The inherited epcm, lsapi and Intapi accessors
 * return null and are hidden from COM, so page scripts use getPrivateEpcm alone.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.fioriruntime.session;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.api.windowexternal.implementation;
using com.sap.nw.nwbc.model.windowexternal.api;
using com.sap.nw.nwbc.nwbcruntime.windowexternal;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.fioriruntime.windowexternal
{
  /// <summary>
  /// Wrapper for the WDA specific windows.external object for the skylight runtime.
  /// </summary>
  [ClassInterface(ClassInterfaceType.AutoDual)]
  [Guid("1DB54249-7902-429A-AD4E-0D6F3D9A0AEC")]
  [ComVisible(true)]
  [IDispatchImpl(IDispatchImplType.CompatibleImpl)]
  public class FioriRuntimeWindowExternal : WindowExternalAbstract
  {

    #region " members"

    [ComVisible(false)]
    private IEpcmApi _epcm;

    private readonly IJsConsole _console;

    [ComVisible(false)]
    private static int _instanceCounter;

    [ComVisible(false)]
    private readonly int _instanceNumber;

    private SapFioriSession _correspondingSession;

    /// <summary>
    /// Created for each instance and handed only to the EPCM API in the constructor.
    /// </summary>
    private MainLShapeApi _lsapi = new MainLShapeApi();

    #endregion "members"

    #region " constructors"

    public FioriRuntimeWindowExternal(SapFioriSession session) : base()
    {
      Enabled = true;
      _instanceNumber = Interlocked.Increment(ref _instanceCounter);

      // With a null session nothing is built, so getPrivateEpcm, console and Session return null,
      // although Enabled is still true.
      if (session != null)
      {
        _correspondingSession = session;
        _epcm = new FioriEpcmApi(_lsapi, EpcmApi.Features.All, session.ScriptExecutor);
        // This back-link lets the EPCM API reach this window.external object.
        _epcm.WindowExternal = this;
        _console = new JsConsole();
      }
    }

    #endregion "constructors"

    #region " WindowExternalAbstract implementation"

    [ComVisible(false)]
    public override void Dispose()
    {
      using (new Footprint())
      {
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

    #region " ComVisible(false) implementation"

    [ComVisible(false)]
    public override com.sap.nw.nwbc.model.runtime.Session Session
    {
      get
      {
        return _correspondingSession;
      }
    }

    [ComVisible(false)]
    public override IEpcmApi epcm
    {
      get
      {
        return null;
      }
    }

    [ComVisible(false)]
    public override ILShapeApi lsapi
    {
      get
      {
        return null;
      }
    }

    [ComVisible(false)]
    public override IInternalApi Intapi
    {
      get
      {
        return null;
      }
    }

    public override IManageTabByScriptAPI ManageTabByScriptAPI
    {
      get
      {
        // Any EPCM implementation other than FioriEpcmApi, or none after Dispose, yields null.
        if (_epcm is FioriEpcmApi fioriEpcmApi)
          return fioriEpcmApi.ManageTabByScriptApi;

        return null;
      }
    }

    [DispId(112)]
    public override IDataContext DataContext
    {
      get
      {
        // Returns null while the object is disabled; _dataContext comes from the base class.
        if (!IsEnabled())
          return null;

        return _dataContext;
      }
    }

    #endregion " ComVisible(false) implementation"

    [ComVisible(false)]
    internal string CurrentUrl
    {
      get
      {
        // Null unless the session, its node and the node's URL all exist, which also holds after
        // Dispose.
        if (_correspondingSession != null && _correspondingSession.Node != null && _correspondingSession.Node.Url != null)
        {
          return _correspondingSession.Node.Url;
        }
        else
        {
          return null;
        }
      }
    }

    #endregion " WindowExternalAbstract implementation"

    #region " IWindowExternalAdaptations implementation"

    public override IJsConsole console => _console;

    #endregion " IWindowExternalAdaptations implementation"

    public override string ToString()
    {
      return "FioriRuntimeWindowExternal#" + _instanceNumber.ToString();
    }
  }

}
