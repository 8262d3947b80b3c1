/*
 * Runs power pack update checks on a low-priority background thread. The base class starts a
 * worker and stops it with a handshake: the worker sets m_StartedEvent once it holds m_SyncObj,
 * and Stop sets a flag, waits for that signal and joins. NeedUpdate splits installed packs that
 * have URLs into checked and to-check lists, the worker downloads version info for the to-check
 * list, and the next NeedUpdate pairs that downloaded info with local info in ListPP. So callers
 * call NeedUpdate, then BeginUpdate if it returned true, then NeedUpdate again after CompleteEvt.
 */
using System;
using System.ComponentModel;
using System.Threading;
using FenreRix.Engine.Shared;
using System.Collections.Generic;
using FenreRix.Configuration;
using FenreRix.Configuration.Utils;
using System.Linq;
using FenreRix.Configuration.XML;

namespace FenreRix.Configuration.Utils
{
  public class ProductUpdaterBase
  {
    /// <summary>
    /// Manual-reset, so once the worker sets it, it stays set until the next Start resets it.
    /// </summary>
    protected EventWaitHandle m_StartedEvent;
    protected object m_SyncObj;
    protected Thread m_Thread;
    /// <summary>
    /// Volatile so the worker sees Stop's request between items without taking a lock.
    /// </summary>
    protected volatile bool m_Stop;

    public event System.EventHandler CompleteEvt;
    private void OnComplete(EventArgs args)
    {
      // Copying the delegate first means a handler removed on another thread between the check and
      // the call cannot leave a null to invoke.
      var complete = CompleteEvt;
      if (complete != null)
      {
        complete(this, args);
      }
    }
    protected void SetComplete()
    {
      OnComplete(EventArgs.Empty);
    }

    protected ProductUpdaterBase()
    {
      m_StartedEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
      m_SyncObj = new object();
    }

    /// <summary>
    /// Finalization also stops the worker, blocking until a live worker finishes.
    /// </summary>
    ~ProductUpdaterBase()
    {
      Stop();
    }

    /// <summary>
    /// The event is reset before the new thread starts, so Stop waits for this worker's signal, and
    /// an earlier Stop's flag is cleared, so the new worker runs its pass. An earlier thread is not
    /// stopped. The UI culture is copied so localized text matches the caller.
    /// </summary>
    protected void Start(ThreadStart start)
    {
      m_StartedEvent.Reset();
      m_Stop = false;
      m_Thread = new Thread(start);
      m_Thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
      m_Thread.IsBackground = true;
      m_Thread.Name = "Update Thread";
      m_Thread.Priority = ThreadPriority.Lowest;
      m_Thread.Start();
    }

    /// <summary>
    ///Остановка процесса получения данных
    /// </summary>
    public void Stop()
    {
      m_Stop = true;
      if (m_Thread != null)
      {
        if (m_Thread.IsAlive)
        {
          // Waits for the worker's running signal before joining it.
          m_StartedEvent.WaitOne();
          m_Thread.Join();
        }
        m_Thread = null;
      }
    }
  }
}

namespace FenreRix.Configuration.Utils
{
  public class PowerPackUpdaterAsync : ProductUpdaterBase
  {

    private SettingsManager m_Settings;
    private IDownloader m_Downloader;

    /// <summary>
    /// Комплекты для обновления
    /// </summary>
    public List<KeyValuePair<PowerPackInformation, PowerPackInformation>> ListPP
    { get; protected set; }

    /// <summary>
    /// Список загруженных комплектов
    /// </summary>
    public Dictionary<Guid, PowerPackInformation> PPInfo
    { get; protected set; }

    /// <summary>
    /// Список ссылок комплектов для проверки
    /// </summary>
    public List<KeyValuePair<Guid, string>> ListForCheck
    { get; protected set; }

    /// <summary>
    /// Список обработанных комплектов(проверенных)
    /// </summary>
    public List<KeyValuePair<Guid, string>> ListChecked
    { get; protected set; }

    public PowerPackUpdaterAsync(SettingsManager settings, IDownloader downloader = null)
      : base()
    {
      m_Settings = settings;
      m_Downloader = downloader;
      ListForCheck = new List<KeyValuePair<Guid, string>>();
      ListChecked = new List<KeyValuePair<Guid, string>>();
      PPInfo = new Dictionary<Guid, PowerPackInformation>();
      ListPP = new List<KeyValuePair<PowerPackInformation, PowerPackInformation>>();
    }

    /// <summary>
    /// Pairs are equal when both Guid and URL match, and the hash combines both as one string so
    /// equal pairs hash alike. URLs are never null here because CurrentPP drops empty ones.
    /// </summary>
    class CompareKeyValuePair : IEqualityComparer<KeyValuePair<Guid, string>>
    {
      public CompareKeyValuePair()
      { }

      #region IEqualityComparer<KeyValuePair<Guid,string>> members
      public bool Equals(KeyValuePair<Guid, string> t1, KeyValuePair<Guid, string> t2)
      {
        return t1.Key.CompareTo(t2.Key) == 0 && t1.Value.CompareTo(t2.Value) == 0;
      }

      public int GetHashCode(KeyValuePair<Guid, string> t)
      {
        return string.Format("{0}{1}", t.Key, t.Value).GetHashCode();
      }
      #endregion
    }

    /// <summary>
    /// Нужно-ли обновление. 
    /// Устанваливает в соответствующие значения
    /// ListPP, PPInfo, ListForCheck, ListChecked    
    /// </summary>
    public bool NeedUpdate()
    {
      bool bRslt = false;

      var tmp = CurrentPP(m_Settings.GetPowerPackContainer());

      // Checked entries survive only while the same pack is still installed with the same URL. For
      // example, installed A(u1) and B(u2) with checked A(u1) and C(u3) give ListChecked [A(u1)]
      // and ListForCheck [B(u2)].
      ListChecked = tmp.Intersect(ListChecked, new CompareKeyValuePair()).ToList();
      ListForCheck = tmp.Except(ListChecked, new CompareKeyValuePair()).ToList();

      ListPP.Clear();

      Dictionary<Guid, PowerPackInformation> ppNewInfo = new Dictionary<Guid, PowerPackInformation>();

      // Downloaded info survives only for packs that are still checked. For each of these, local
      // info is read, and when IsNewVersion says so, the pair (downloaded, local) goes into
      // ListPP.
      foreach (var item in PPInfo)
      {
        if (ListChecked.Any(it => (it.Key == item.Key)))
        {
          ppNewInfo[item.Key] = item.Value;

          PowerPackInformation ppi = new PowerPackInformation(PowerPackUtils.GetPowerPackInfo(m_Settings, item.Key));

          if (PowerPackInformation.IsNewVersion(ppi, item.Value))
          {
            ListPP.Add(new KeyValuePair<PowerPackInformation, PowerPackInformation>(item.Value, ppi));
          }
        }
      }

      PPInfo = ppNewInfo;

      // True means packs still await checking, so BeginUpdate has work to do; it does not mean an
      // update exists, which ListPP reports.
      if (ListForCheck.Count() != 0)
      {
        bRslt = true;
      }

      return bRslt;
    }

    public void BeginUpdate()
    {
      // The worker's pass reads ListForCheck as NeedUpdate last left it.
      Start(run);
    }

    private static List<KeyValuePair<Guid, string>> CurrentPP(IContainer cont)
    {
      List<KeyValuePair<Guid, string>> listPP = new List<KeyValuePair<Guid, string>>();
      PowerPackInformation ppi;
      // Packs without a URL are left out and are never checked.
      foreach (IContainer powerpack in cont.EnsureGetSubItems<IContainer>())
      {
        ppi = new PowerPackInformation(powerpack);

        if (!string.IsNullOrEmpty(ppi.URL))
        {
          listPP.Add(new KeyValuePair<Guid, string>(ppi.ID, ppi.URL));
        }
      }
      return listPP;
    }

    private void run()
    {
      // The whole pass runs under m_SyncObj, so two workers never check at the same time; a second
      // one waits.
      lock (m_SyncObj)
      {
        m_StartedEvent.Set();
        CheckPowerPacks();
        if (!m_Stop)
        {
          // A stopped pass raises no CompleteEvt; otherwise handlers run on this worker thread.
          SetComplete();
        }
      }
    }

    private void CheckPowerPacks()
    {
      using (m_Settings.Logger.LogScope())
      {
        foreach (var item in ListForCheck)
        {
          // Stop ends the pass between items, and an item already downloading finishes first.
          if (m_Stop)
            break;
          try
          {
            PowerPackInformation ppi = new PowerPackInformation(
              PowerPackInformation.ReadPowerPackInformationFromURL(item.Value, m_Downloader));
            if (ppi.Container != null)
            {
              // Info without a container is discarded.
              PPInfo[item.Key] = ppi;
            }
          }
          catch (Exception) { } //no VersionInfo
          // Added even when the download failed, so a failing pack is not retried while it stays
          // installed with the same URL.
          ListChecked.Add(item);
        }
      }

    }
  }
}
