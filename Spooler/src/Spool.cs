/*
 * Runs one spooler thread that takes events from EvtQ, finds or creates the JobQueue for the
 * event's printer sign id, and looks up the stateEvent table with the event and the queue's state
 * to get the next state and a handler to run. The handlers keep a server-side printer lock: they
 * acquire, refresh and release it by HTTP POST. They also hand the head job of a queue to a worker
 * pool and post follow-up events back onto EvtQ. Workers in spoolTask apply print rules, send the
 * file over RAW, LPR or IPP (or a Windows redirect) and enqueue the outcome. A 10-second timer and
 * the public methods add events from other threads, and the Queues list is only touched inside
 * QueuesLock. Start must run before any event is processed, and Stop clears running, waits for the
 * pool to drain and then disposes the queue.
 */
using System;
using System.Collections.Generic;
using Torrario.Utilities;
using System.Threading;
using System.Timers;
using InstallerUtils;
using System.IO;
using Newtonsoft.Json;
using ServerCommunication;
using PixDefault;
using SimpleLog;
using System.Net.Sockets;
using System.Net;
using PixStreamCrypt;
using System.Text;
using JobInformation;
using ConfigurationUtils;
using StateController;
using System.Linq;
using AuditEventManager;
using WindowsSpool;
using StatisticalManager;
using PrinterUsageHistoryManagement;
using NetworkUtils;
using SpoolerInformation;
using PrinterInformation;
using PrintRuleInformation;
using SecureTempManagement;
using IPPSharp;
using WSConfigurationInfo;
using UserInformation;

namespace Spooler
{
  public class Spool
  {
    /// <summary>
    /// Raised on the spooler thread: by printJobDone with the finished job and its final state, and
    /// by the two printer-error handlers with PrinterErrorRetry while the job stays queued.
    /// </summary>
    public event SpoolerEventHandler SpoolerEvt = null;
    
    /// <summary>
    /// Created in Start to run SpoolerRun, and handed to EvtQ.Dispose in Stop.
    /// </summary>
    private Thread    SpoolerThread=null;
    /// <summary>
    /// Set true when SpoolerRun begins and cleared by Stop under SpoolerWrkThreadPoolLock; the main
    /// loop, every pool submission and the worker's send steps check it so they can wind down
    /// early.
    /// </summary>
    private bool      running=false;
    /// <summary>
    /// Bumped once per LPR send inside spoolOneTime; doSendLPR reduces it modulo 1000 for the
    /// three-digit LPR file names.
    /// </summary>
    private int       lprJobNumber = 0;
    private const int lockTimeout = 10;
    /// <summary>
    /// updatePrtLocksNotClaimed gives up waiting once its counter exceeds this; with a timeout
    /// event every 10 s that is the 31st tick, about 310 s.
    /// </summary>
    private const int maxLockWait = 30;
    
    /// <summary>
    /// Read off the table: S0 is idle (new queues start here and printDone returns here), S1 has a
    /// job and is asking for the lock, S2 knows the lock is held elsewhere, S3 prints with the lock
    /// claimed, and S4 prints without it.
    /// </summary>
    public enum QueueState { S0, S1, S2, S3, S4, }
    /// <summary>
    /// Each of A1 to A14 has exactly one case in the SpoolerRun switch; __ matches no case, so a
    /// cell holding it only moves the state.
    /// </summary>
    public enum SpoolAction { A1, A2, A3, A4, A5, A6, A7, A8, A9, A10, A11, A12, A13, A14, __ = 99, }
    
    /// <summary>
    /// One cell of stateEvent: the state to enter and the handler to run.
    /// </summary>
    public class StateTransition
    {
      public QueueState nextState;
      public SpoolAction action;
      public StateTransition(QueueState _st, SpoolAction _act) { nextState = _st; action = _act; }
    }

    /// <summary>
    /// Given to EvtQ as its event comparison; two events count as equal when their ID and printer
    /// match, and job fields are ignored.
    /// </summary>
    private static bool EventComparer(SpoolerEvent newEvent, SpoolerEvent oldEvent)
    {
      if ((newEvent.ID == oldEvent.ID) && (newEvent.PrinterSignID == oldEvent.PrinterSignID))
        return true;

      return false;
    }

    /// <summary>
    /// Held around every read or change of the Queues list, by the spooler thread and by the public
    /// methods called from other threads.
    /// </summary>
    private object                QueuesLock = new object();
    /// <summary>
    /// One JobQueue per printer sign id. Only a newPrintJob event adds one, and NewPrintJob removes
    /// it again when the printer cannot be used.
    /// </summary>
    private List<JobQueue>        Queues = new List<JobQueue>();
    /// <summary>
    /// The single inbox for the state machine. The spooler thread, pool workers, the timer and
    /// public callers all enqueue here, and only SpoolerRun dequeues.
    /// </summary>
    private EventQueue<SpoolerEvent> EvtQ = new EventQueue<SpoolerEvent>(EventComparer);

    /// <summary>
    /// Pairs the running check with QueueWorkItem, so once Stop has cleared running under this lock
    /// no new spool task can be queued.
    /// </summary>
    private object                SpoolerWrkThreadPoolLock = new object();
    /// <summary>
    /// Runs spoolTask for the head job of a queue. Stop polls its CurrentWorkItemCount until it
    /// reaches zero.
    /// </summary>
    private PixThreadPool         SpoolerWrkThreadPool = new PixThreadPool("SpoolerWrk", null);

    public Spool()
    {
    }

    /// <summary>
    /// Main loop of the spooler thread. Each event is handled completely, including its state
    /// change and handler, before the next one is taken, so queue state and job lists are changed
    /// only here.
    /// </summary>
    private void SpoolerRun()
    {
      running = true;
      // Every 10000 ms TimeEvent posts a timeout event for each queue. These timeouts drive lock
      // refreshes, lock retries and the wait-for-lock counter.
      System.Timers.Timer _timer = new System.Timers.Timer();
      _timer.Elapsed += new ElapsedEventHandler(TimeEvent);
      _timer.Interval = 10000;
      _timer.Start();

      Log.Info("Spooler Started");

      do
      {
        try
        {          
          // A null result is skipped and the loop checks running again.
          SpoolerEvent evt = EvtQ.DeqEvent();
          if (evt == null)
            continue;

          // Events are routed only by printer sign id, so without one there is no queue to act on.
          if (String.IsNullOrEmpty(evt.PrinterSignID))
          {
            Log.Error("Spooler: Event without signId. Continue. ID: {0}", evt.ID);
            continue;
          }

          JobQueue queue = null;
          lock (QueuesLock)
          {
            // Only a newPrintJob may create a queue; any other event for an unknown printer is
            // logged and dropped. The new queue starts in S0 with no printerInfo, which
            // NewPrintJob fills in.
            queue = Queues.Find(q => q.printerSignID == evt.PrinterSignID);
            if (queue == null)
            {
              if (evt.ID != SpoolerEvent.SpoolerEventID.newPrintJob)
              {
                Log.Error("Spooler: queue not found: {0} , Event ID: {1}", evt.PrinterSignID, evt.ID);
                continue;
              }
              
              queue = new JobQueue(evt.PrinterSignID, null);
              Queues.Add(queue);
            }
          }

          // The row is the event ID's ordinal and the column is the state's ordinal. The new state
          // is stored before the handler runs, so follow-up events a handler enqueues are judged
          // against it. Example: newPrintJob on a fresh queue gives S0 to S1 with A1, and
          // NewPrintJob's lockClaimed then gives S1 to S3 with A2.
          QueueState prevSt = queue.currState;
          StateTransition transition = stateEvent[(int)evt.ID, (int)queue.currState];
          SpoolAction act = transition.action;          
          queue.currState = transition.nextState;

          // Timeouts for idle S0 queues arrive every 10 s per queue and are left out of the log.
          if ((prevSt != QueueState.S0) || (evt.ID != SpoolerEvent.SpoolerEventID.timeout))
          {
            Log.Info("Spooler[{0}]: Ev, St, act, next = [{1}, {2}, {3} => {4}], prt: {5}", 
              EvtQ.EventCount(),
              evt.ID, prevSt, act, queue.currState,
              evt.PrinterSignID);
          }

          // Handlers run on this thread and must not block for long; the actual printing is handed
          // off to the pool.
          switch (act)
          {
            case SpoolAction.A1:
              NewPrintJob(queue, evt);
              break;

            case SpoolAction.A2:
              LockAqcuiredAndClaimed(queue, evt);
              break;

            case SpoolAction.A3:
              LockAqcuiredButNotClaimed(queue, evt);
              break;

            case SpoolAction.A4:
              LockReleased(queue, evt);
              break;

            case SpoolAction.A5:
              updatePrtLocks(queue, evt);
              break;

            case SpoolAction.A6:
              noLockStartPrint(queue, evt);
              break;

            case SpoolAction.A7:
              lockLost(queue, evt);
              break;

            case SpoolAction.A8:
              printJobDone(queue, evt);
              break;

            case SpoolAction.A9:
              printDoneReleaseLock(queue, evt);
              break;

            case SpoolAction.A10:
              NewPrintJobAdd(queue, evt);
              break;

            case SpoolAction.A11:
              testLock(queue, evt);
              break;

            case SpoolAction.A12:
              updatePrtLocksNotClaimed(queue, evt);
              break;

            case SpoolAction.A13:
              printerError(queue, evt);
              break;

            case SpoolAction.A14:
              printerErrorReleaseLock(queue, evt);
              break;
          } // switch act
        } // try
        catch (Exception ex)
        {
          Log.Error("Spooler: Exception in Run", ex);
        }
      } while (running);

      try
      {
        // Reached only after Stop has cleared running; the timer is detached so no more timeout
        // events are posted.
        _timer.Elapsed -= new ElapsedEventHandler(TimeEvent);
        _timer.Stop();
        Log.Info("Spooler: Stopped");
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Returns the href of the first link with the given HAL relation, or an empty string when the
    /// relation is absent.
    /// </summary>
    private static string getLink(HalClient.Net.Parser.ResourceObjectBase res, string name)
    {
      if (res.Links.ContainsKey(name))
      {
        return res.Links[name].First().Href.ToString();
      }
      return string.Empty;
    }

    /// <summary>
    /// Shape of each entry in the JSON array passed to UpdateLock; only printerId is read.
    /// </summary>
    class updLock
    {
      public string printerId;
      public updLock() { }
    }

    /// <summary>
    /// Sends a POST to an acquire, refresh or release URL. On 200 or 201 it replaces queue.prtLock
    /// with the parsed response and returns true. On any other status it logs and returns false
    /// with prtLock unchanged, and any exception (null response included) also gives false.
    /// </summary>
    private bool getOrChangeLock(JobQueue queue, string Url)
    {
      ServerComm.srvResponse clientRes = null;
      bool res = false;

      try
      {
        clientRes = ServerComm.srvComm(Url, false, false, string.Empty, string.Empty, true, 
          "POST", null, ServerComm.patchContent.updLock_to_json);
        if (clientRes.StatusCode == System.Net.HttpStatusCode.OK || clientRes.StatusCode == System.Net.HttpStatusCode.Created)
        {
          // The lock in the response body replaces the previous one whatever URL was called, so a
          // release response also becomes the queue's lock.
          queue.prtLock = getLock(clientRes.JSON);
          // The comma-joined list of waiting workstations is built only for the debug log below.
          string queuedWorkstations = string.Empty;
          if (queue.prtLock.workstationQueue.Count() > 0)
          {
            foreach (string workstation in queue.prtLock.workstationQueue)
              queuedWorkstations += workstation + ",";
          }

          // The owning workstation id from the px:workstation link is compared with this
          // workstation's own resource id. A match sets claimedByMe, which is what isClaimed
          // reports and what newRefresh uses to schedule refreshes.
          if (queue.prtLock.lockOwnedByWS == DefaultValues.getResourceID(WSConfigInfo.WSId))
          {
            if (!queue.prtLock.claimedByMe)
            {
              queue.prtLock.claimedByMe = true;
            }
          }
          else
          {
            Log.Debug("Spooler: Updating printer lock, printer: {0}, claimed: {1}, owned by ws: {2}", queue.printerSignID, queue.prtLock.isClaimed(), queue.prtLock.lockOwnedByWS);
          }
          Log.Debug("Spooler: Updating printer lock, printer: {0}, claimed: {1}, wss: {2}", queue.printerSignID, queue.prtLock.isClaimed(), queuedWorkstations);

          res = true;
        }
        else
          Log.Error("Spooler: Error updating printer lock, cc: {0}, printer: {1}, claimed: {2}", clientRes.StatusCode, queue.printerSignID, (queue.prtLock != null) ? queue.prtLock.isClaimed() : false);
      }
      catch (Exception ex)
      {
        Log.Error("Spooler: Uppdating printer lock, ex: {0}, JSON: {1}", ex.Message, (clientRes == null) ? "null" : clientRes.JSON);
      }

      return res;
    }

    /// <summary>
    /// Deserialized by Newtonsoft from the lock resource, so the public field names must match the
    /// JSON names. The URLs, owner and queued workstations are filled in afterwards from the HAL
    /// links by getLock.
    /// </summary>
    public class printerLock
    {
      public bool claimedByMe;
      public bool claimed;
      public Int32 suggestedRefreshSecondsCount;
      public Int32 reclaimedCount;
      public DateTime refreshTime;
      public string lockUrl;
      public string refreshUrl;
      public string releaseUrl;
      public string lockOwnedByWS;
      public List<string> workstationQueue;

      /// <summary>
      /// Placeholder deadline for a lock that is not held; any current time is later than it.
      /// </summary>
      private DateTime notActive = new DateTime(1990, 1, 1);
      public printerLock()
      {
        claimedByMe = false;
        claimed = false;
        // Stays -1 if the server sends no value, so newRefresh would set the deadline one second
        // in the past and the first timeout would refresh at once.
        suggestedRefreshSecondsCount = -1;
        reclaimedCount = 0;
        refreshTime = notActive;
        lockUrl = string.Empty;
        refreshUrl = string.Empty;
        releaseUrl = string.Empty;
        lockOwnedByWS = string.Empty;
        workstationQueue = new List<string>();
      }

      /// <summary>
      /// Called by LockReleased to take the lock as ours and set the first refresh deadline to now
      /// plus the suggested seconds.
      /// </summary>
      public void start()
      {
        claimedByMe = true;
        newRefresh();
      }

      public bool isClaimed()
      {
        return claimedByMe;
      }

      /// <summary>
      /// True only while the lock is claimed and the deadline has passed. Example:
      /// suggestedRefreshSecondsCount 60 and start() at 12:00:00 give true on the first timeout
      /// after 12:01:00.
      /// </summary>
      public bool needRefresh()
      {
        if (claimedByMe)
        {
          if (DateTime.Now > refreshTime)
            return true;
        }
        return false;
      }

      /// <summary>
      /// A claimed lock gets a deadline suggestedRefreshSecondsCount seconds ahead; an unclaimed
      /// one gets the notActive placeholder.
      /// </summary>
      public void newRefresh()
      {
        if (claimedByMe)
          refreshTime = DateTime.Now.AddSeconds(suggestedRefreshSecondsCount);
        else
          refreshTime = notActive;

      }
    }

    /// <summary>
    /// Parses the lock twice: as HAL to read the links, and as plain JSON for the fields. On any
    /// exception it logs and returns whatever res holds at that point.
    /// </summary>
    private printerLock getLock(string JSON)
    {
      printerLock res = new printerLock();
      try
      {
        HalClient.Net.Parser.HalJsonParser jsonParser = new HalClient.Net.Parser.HalJsonParser();
        HalClient.Net.Parser.RootResourceObject _resource = jsonParser.ParseResource(JSON);
        res = JsonConvert.DeserializeObject<printerLock>(JSON);
        res.lockUrl = getLink(_resource, "self");
        res.refreshUrl = getLink(_resource, "px:refresh");
        res.releaseUrl = getLink(_resource, "px:release");
        // The owner link is reduced to its resource id so getOrChangeLock can compare it with this
        // workstation's id.
        if (_resource.Links.ContainsKey("px:workstation"))
          res.lockOwnedByWS = DefaultValues.getResourceID(getLink(_resource, "px:workstation"));

        if (_resource.Links.ContainsKey("px:queuedWorkstation"))
        {
          // Each queued workstation link with a non-empty href adds one resource id, in link
          // order.
          foreach (var wss in _resource.Links["px:queuedWorkstation"])
          {
            string wssUrl = wss.Href.ToString();
            if (!String.IsNullOrEmpty(wssUrl))
              res.workstationQueue.Add(DefaultValues.getResourceID(wssUrl));
          }
        }
        // Runs with claimedByMe as it came from the JSON; getOrChangeLock may set the flag
        // afterwards.
        res.newRefresh();
      }
      catch (Exception ex)
      {
        Log.Error("Spooler: Error parsing printer lock, ex: {0}, JSON: {1}", ex.Message, JSON);
      }
      return res;
    }

    /// <summary>
    /// Asks for the lock at the printer's acquire URL. A failure clears prtLock, so callers' null
    /// checks read it as having no lock.
    /// </summary>
    private bool getPrtLock(JobQueue queue)
    {
      bool res = getOrChangeLock(queue, queue.printerInfo.aqcuireLock);
      if (res == false)
      {
        Log.Error("Spooler: Error aqcuiring printer lock");
        queue.prtLock = null;
      }
      return res;
    }

    /// <summary>
    /// A5, for timeout in S3. Once the refresh deadline has passed it refreshes the lock, and if
    /// that fails it posts lockLost, which moves S3 to S4 and printing goes on without the lock.
    /// </summary>
    private void updatePrtLocks(JobQueue queue, SpoolerEvent evt)
    {
      if (queue.prtLock != null)
      {
        if (queue.prtLock.needRefresh())
        {
          if (getOrChangeLock(queue, queue.prtLock.refreshUrl) == false)
          {
            evt.ID = SpoolerEvent.SpoolerEventID.lockLost;
            EvtQ.EnqEvent(evt);
          }
          return;
        }
      }
      else
      {
        Log.Debug("Spooler: updatePrtlock, lock == null, printer: {0}, #jobs: {1}", queue.printerSignID, queue.jobfiles.Count());
        return;
      }
    }

    /// <summary>
    /// A12, for timeout in S2. Each tick adds one; past maxLockWait it posts waitForLockTM, which
    /// in S2 runs noLockStartPrint and moves to S4, so the queue prints without the lock. The
    /// counter goes back to zero.
    /// </summary>
    private void updatePrtLocksNotClaimed(JobQueue queue, SpoolerEvent evt)
    {
      queue.waitForLockCount++;
      if (queue.waitForLockCount > maxLockWait)
      {
        evt.ID = SpoolerEvent.SpoolerEventID.waitForLockTM;
        EvtQ.EnqEvent(evt);
        queue.waitForLockCount = 0;
      }
    }

    /// <summary>
    /// A11, run for timeout in S1, for testLock in S1 or S2, and for morePrintJobs in S0 after the
    /// state has moved to S1. It tries to acquire the lock again.
    /// </summary>
    private void testLock(JobQueue queue, SpoolerEvent evt)
    {
      // need to get the lock...
      
      if (string.IsNullOrEmpty(queue.printerInfo.aqcuireLock))
      {
        // printer not known
        PrinterInfo printerInfo = PrinterInfoUtils.GetPrinterInfoBySignId(queue.printerSignID);
        // When the queue has no acquire URL, the printer is looked up again; without a printer or
        // its lock URL nothing is tried and the queue keeps its state.
        if (printerInfo == null || string.IsNullOrEmpty(printerInfo.aqcuireLock))
        {
          Log.Error("Spooler: ERROR, no printer or Lock for printer {0}", queue.printerSignID);
          return;
        }

        queue.printerInfo= printerInfo;
      }

      // The return value is not used; the outcome is read from prtLock just below.
      getPrtLock(queue);
      
      if (queue.prtLock != null)
      {
        // A claimed lock is reported as lockReleased, which in S1 or S2 runs LockReleased and
        // moves to S3 to start printing. An unclaimed lock leaves the queue waiting for an
        // UpdateLock push or the next tick.
        if (queue.prtLock.isClaimed())
        {
          // claimed by this Release
          evt.ID = SpoolerEvent.SpoolerEventID.lockReleased;
          EvtQ.EnqEvent(evt);
        }
      }
      else
      {
        Log.Debug("Spooler: Testlock, lock == null, printer: {0}, #jobs: {1}", queue.printerSignID, queue.jobfiles.Count());
        // With no lock and the state manager in Sleep, waitForLockTM is posted, so from S1 or S2
        // the queue moves to S4 and prints without a lock.
        if (StateController.stateManager.getState() == StateController.stateManager.stateValue.Sleep)
        {
          evt.ID = SpoolerEvent.SpoolerEventID.waitForLockTM;
          EvtQ.EnqEvent(evt);
        }
      }
    }

    /// <summary>
    /// A1, the first job on an idle queue, which has already moved to S1. It records the printer,
    /// adds the job and asks for the lock, and its follow-up event decides between S3 and S2.
    /// </summary>
    private void NewPrintJob(JobQueue queue, SpoolerEvent evt)
    {
      Log.Info("Spooler: New printjob on printer {0}, job {1}", evt.PrinterSignID, DefaultValues.getResourceID(evt.JobID));

      PrinterInfo printer = PrinterInfoUtils.GetPrinterInfoBySignId(evt.PrinterSignID);
      // A missing printer or empty IP drops the whole queue. The queue object already shows S1,
      // but the next newPrintJob for this printer finds no queue and builds a fresh one in S0.
      if (printer == null || String.IsNullOrEmpty(printer.ipAddress))
      {
        if (printer == null)
        {
          Log.Error("Spooler: ERROR, not able to find printer {0} for job {1}", evt.PrinterSignID, DefaultValues.getResourceID(evt.JobID));
        }
        else
        {
          Log.Error("Spooler: ERROR, no IP for printer {0}, job {1}", evt.PrinterSignID, DefaultValues.getResourceID(evt.JobID));
        }
        lock (QueuesLock)
        {
          Queues.Remove(queue);
        }
        return;
      }

      // Has to be set before the spoolJob is built, because the job copies the IP, port and LPR
      // queue name from printerInfo.
      queue.printerInfo = printer;

      spoolJob job = new spoolJob(evt, queue);         

      queue.jobfiles.Add(job);            
      // JobLock is shown by getCurrentJobs as locking.
      job.State = spoolJobState.JobLock;

      // In Sleep the lock server is skipped: waitForLockTM in S1 runs noLockStartPrint and moves
      // the queue to S4.
      if (stateManager.getState() == stateManager.stateValue.Sleep)
      {
        Log.Info("Spooler: New printjob on printer {0}, Network DOWN", evt.PrinterSignID);
        evt.ID = SpoolerEvent.SpoolerEventID.waitForLockTM;
        EvtQ.EnqEvent(evt);
        return;
      }

      // A claimed lock posts lockClaimed (S1 to S3, A2 starts printing), and one held elsewhere
      // posts lockNotClaimed (S1 to S2). If the request failed nothing is posted, the queue stays
      // in S1, and the next timeout retries through testLock.
      getPrtLock(queue);
      if (queue.prtLock != null)
      {
        if (queue.prtLock.isClaimed())
        {
          // claimed by this Release
          evt.ID = SpoolerEvent.SpoolerEventID.lockClaimed;
        }
        else
        {
          // not claimed by this Release          
          evt.ID = SpoolerEvent.SpoolerEventID.lockNotClaimed;          
        }
        EvtQ.EnqEvent(evt);
        return;
      }
      Log.Debug("Spooler: newPrintJob, lock == null, printer: {0}, #jobs: {1}", queue.printerSignID, queue.jobfiles.Count());
    }

    /// <summary>
    /// A10, newPrintJob on a queue that is not idle. The job is only appended in JobWait; it is
    /// sent once the jobs before it are removed in printJobDone.
    /// </summary>
    private void NewPrintJobAdd(JobQueue queue, SpoolerEvent evt)
    {
      Log.Info("Spooler: New printjob(Add) on printer {0}, job {1}, #job: {2}", evt.PrinterSignID, DefaultValues.getResourceID(evt.JobID), queue.jobfiles.Count());

      spoolJob job = new spoolJob(evt, queue);
      queue.jobfiles.Add(job);
    }
    
    /// <summary>
    /// A2, lockClaimed in S1, after which the queue is in S3. The head job is marked printing and
    /// handed to the pool unless Stop has already cleared running.
    /// </summary>
    private void LockAqcuiredAndClaimed(JobQueue queue, SpoolerEvent evt)
    {
      lock (SpoolerWrkThreadPoolLock)
      {
        if (!running)
          return;

        queue.jobfiles[0].State = spoolJobState.JobPrinting;
        SpoolerWrkThreadPool.QueueWorkItem(new WaitCallback(spoolTask), queue.jobfiles[0]);
      }
    }

    /// <summary>
    /// A3, lockNotClaimed in S1, which moves to S2. The wait counter starts from zero, so the full
    /// maxLockWait ticks are allowed before printing without the lock.
    /// </summary>
    private void LockAqcuiredButNotClaimed(JobQueue queue, SpoolerEvent evt)
    {
      queue.waitForLockCount = 0;
      Log.Debug("Spooler: LockAqcuredNoClaim, printer: {0}, #jobs: {1}", queue.printerSignID, queue.jobfiles.Count());
    }

    /// <summary>
    /// A4, lockReleased in S1 or S2, which moves to S3. The lock is taken as ours and its refresh
    /// deadline set, the wait counter is cleared, and the head job goes to the pool.
    /// </summary>
    private void LockReleased(JobQueue queue, SpoolerEvent evt)
    {
      Log.Info("Spooler: Starting printer lock, printer: {0}", evt.PrinterSignID);
      if (queue.prtLock != null)
      {
        queue.prtLock.start();
      }
      else
      {
        Log.Error("Spooler: LockReleased, lock == null, printer: {0}, #jobs: {1}", queue.printerSignID, queue.jobfiles.Count());
      }
      queue.waitForLockCount = 0;
      lock (SpoolerWrkThreadPoolLock)
      {
        if (!running)
          return;

        queue.jobfiles[0].State = spoolJobState.JobPrinting;
        SpoolerWrkThreadPool.QueueWorkItem(new WaitCallback(spoolTask), queue.jobfiles[0]);
      }
    }

    /// <summary>
    /// A7, for lockLost in S4, which moves back to S2; only the counter is reset. lockLost in S3
    /// moves to S4 with no handler.
    /// </summary>
    private void lockLost(JobQueue queue, SpoolerEvent evt)
    {
      queue.waitForLockCount = 0;
      Log.Error("Spooler: LockLost, lock == null, printer: {0}, #jobs: {1}", queue.printerSignID, queue.jobfiles.Count());
    }

    /// <summary>
    /// A6, waitForLockTM in S1 or S2, which moves to S4. The head job is sent with no lock, and
    /// nothing is queued when the list is empty.
    /// </summary>
    private void noLockStartPrint(JobQueue queue, SpoolerEvent evt)
    {
      lock (SpoolerWrkThreadPoolLock)
      {
        if (!running)
          return;

        if (queue.jobfiles.Count() > 0)
        {
          queue.jobfiles[0].State = spoolJobState.JobPrinting;
          SpoolerWrkThreadPool.QueueWorkItem(new WaitCallback(spoolTask), queue.jobfiles[0]);
        }
      }
    }

    /// <summary>
    /// A8, printJobDone in S3 or S4. Whatever its final state, the head job is reported to
    /// subscribers and removed. An empty queue then posts printDone (to S0 with A9, releasing the
    /// lock); otherwise the next job goes to the pool at once, under the same lock.
    /// </summary>
    private void printJobDone(JobQueue queue, SpoolerEvent evt)
    {
      spoolJob job = queue.jobfiles[0];

      if(SpoolerEvt!=null)
        SpoolerEvt(this, new SpoolerEventArgs(job, job.State));

      queue.jobfiles.Remove(job);

      if (queue.jobfiles.Count() == 0)
      {
        evt.ID = SpoolerEvent.SpoolerEventID.printDone;
        EvtQ.EnqEvent(evt);
      }
      else
      {
        lock (SpoolerWrkThreadPoolLock)
        {
          if (!running)
            return;

          queue.jobfiles[0].State = spoolJobState.JobPrinting;
          SpoolerWrkThreadPool.QueueWorkItem(new WaitCallback(spoolTask), queue.jobfiles[0]);
        }
      }

      // Usage history is recorded only for jobs that finished as JobDone.
      if (job.State == spoolJobState.JobDone)
        PrinterUsageHistoryManager.OnPrinterUsed(evt.sourceQueueResID); // a print from some queue was successfully completed on the printer
    }

    /// <summary>
    /// A13, printJobError in S4, where the state stays S4. Subscribers see the head job as
    /// PrinterErrorRetry. The job stays queued until the printJobDone that spoolTask posts after
    /// the error removes it.
    /// </summary>
    private void printerError(JobQueue queue, SpoolerEvent evt)
    {
      if (queue.jobfiles.Count() > 0)
        if (SpoolerEvt != null)
          SpoolerEvt(this, new SpoolerEventArgs(queue.jobfiles[0], spoolJobState.PrinterErrorRetry));
    }

    /// <summary>
    /// A14, printJobError in S3, which moves to S4. It reports the same PrinterErrorRetry as A13
    /// and also posts to the release URL, so any remaining jobs continue without the lock.
    /// </summary>
    private void printerErrorReleaseLock(JobQueue queue, SpoolerEvent evt)
    {      
      if (queue.jobfiles.Count() > 0)
        if (SpoolerEvt != null)
          SpoolerEvt(this, new SpoolerEventArgs(queue.jobfiles[0], spoolJobState.PrinterErrorRetry));

      if(queue.prtLock != null)
        getOrChangeLock(queue, queue.prtLock.releaseUrl);
      else
        Log.Error("Spooler: Error Releaselock, lock == null, printer: {0}, #jobs: {1}", queue.printerSignID, queue.jobfiles.Count());
      queue.waitForLockCount = 0;
    }

    /// <summary>
    /// A9, printDone in S3 or S4, which moves to S0. It releases the lock and clears the counter.
    /// </summary>
    private void printDoneReleaseLock(JobQueue queue, SpoolerEvent evt)
    {
      if (queue.prtLock != null)
        getOrChangeLock(queue, queue.prtLock.releaseUrl);
      else
        Log.Error("Spooler: Done Releaselock, lock == null, printer: {0}", queue.printerSignID);
      queue.waitForLockCount = 0;

      // could be that more prinjobjs came in while Spool() was running. So check
      if (queue.jobfiles.Count() > 0)
      {
        // Jobs appended by A10 after printJobDone posted printDone would otherwise sit in an idle
        // queue; morePrintJobs in S0 moves to S1 and runs testLock to acquire the lock again.
        Log.Debug("Spooler: Done but more print jobs, printer: {0}, #jobs: {1}", queue.printerSignID, queue.jobfiles.Count());
        evt.ID = SpoolerEvent.SpoolerEventID.morePrintJobs;
        EvtQ.EnqEvent(evt);
        return;
      }
    }

    /// <summary>
    /// One job to send. It is built from the event plus the printer's address at that moment. The
    /// spooler thread and the pool worker both set its State, and getCurrentJobs reads it.
    /// </summary>
    public class spoolJob
    {
      public spoolJobState State { get; set; }
      public string userName { get; set; }
      public string releaseId { get; set; }
      public string JobID { get; set; }
      public string trackId { get; set; }
      public string Joblocation { get; set; }
      public string JobName { get; set; }
      public string signId { get; set; }
      public int printPort { get; set; }
      public string lprQueue { get; set; }
      public string IP { get; set; }
      public bool fastkey { get; set; }
      public DateTime spoolTime { get; set; }
      public printJobParameters parms { get; set; }

      public int requestedCopies { get; set; }
      public int pages { get; set; }
      public long size { get; set; }
      public string sourceQueueResID { get; set; }
      public bool bwPrintRuleAppliedAtRelease { get; set; }
      public bool duplexPrintRuleAppliedAtRelease { get; set; }

      /// <summary>
      /// Dereferences queue.printerInfo.port, so the queue must already have printerInfo set.
      /// </summary>
      public spoolJob(SpoolerEvent evt, JobQueue queue)
      {
        spoolTime = DateTime.Now;
        State = spoolJobState.JobWait;

        userName = evt.userName;
        releaseId = evt.releaseId;
        JobID = evt.JobID;
        trackId = evt.trackId;
        Joblocation = evt.JobLocation;
        JobName = evt.JobName;
        signId = evt.PrinterSignID;
        lprQueue = queue.printerInfo.port.LPRqueueName;
        printPort = queue.printerInfo.port.printPort;
        fastkey = evt.fastkey;
        requestedCopies = evt.requestedCopies;

        bwPrintRuleAppliedAtRelease = evt.bwPrintRuleAppliedAtRelease;
        duplexPrintRuleAppliedAtRelease = evt.duplexPrintRuleAppliedAtRelease;
        IP = queue.printerInfo.ipAddress;
        pages = evt.pages;
        size = evt.size;
        parms = evt.parms;
        sourceQueueResID = evt.sourceQueueResID;
      }
    }
    /// <summary>
    /// State of one printer. jobfiles[0] is always the job being sent or next to send, and
    /// currState is the column used in stateEvent.
    /// </summary>
    public class JobQueue
    {
      public string printerSignID { get; set; }
      public PrinterInfo printerInfo { get; set; }
      public List<spoolJob> jobfiles { get; set; }
      public printerLock prtLock { get; set; }
      public int waitForLockCount { get; set; }
      public QueueState currState { get; set; }

      public JobQueue(string _printerSignID, PrinterInfo _printerInfo)
      {
        printerSignID = _printerSignID;
        printerInfo = _printerInfo;
        jobfiles = new List<spoolJob>();
        prtLock = null;
        waitForLockCount = 0;
        currState = QueueState.S0;
      }
    }

    /// <summary>
    /// Carries job data into the spooler. Handlers reuse the same instance by overwriting ID and
    /// enqueuing it again.
    /// </summary>
    public class SpoolerEvent
    {
      public enum SpoolerEventID
      {
        newPrintJob, lockClaimed, lockNotClaimed, lockReleased, timeout, waitForLockTM, lockLost, testLock, printJobDone, printJobError, printDone, morePrintJobs,
      }

      public SpoolerEventID ID { get; set; }
      public string userName { get; set; }
      public string releaseId { get; set; }
      public string JobID { get; set; }
      public string PrinterSignID { get; set; }
      public string JobLocation { get; set; }
      public string JobName { get; set; }
      public string trackId { get; set; }
      public bool fastkey { get; set; }
      public int requestedCopies { get; set; }
      public int pages { get; set; }
      public long size { get; set; }
      public printJobParameters parms { get; set; }
      public string sourceQueueResID { get; set; }
      public bool bwPrintRuleAppliedAtRelease { get; set; }
      public bool duplexPrintRuleAppliedAtRelease { get; set; }


      /// <summary>
      /// Used by the workers to report an outcome. It keeps the job's ids, file, parms and source
      /// queue, while user name, copies, pages and size are reset to defaults.
      /// </summary>
      public SpoolerEvent(SpoolerEventID _ID, spoolJob job)
      {
        ID = _ID;
        userName = string.Empty;
        PrinterSignID = job.signId;
        releaseId = job.releaseId;
        JobID = job.JobID;        
        trackId = job.trackId;
        JobLocation = job.Joblocation;
        JobName = job.JobName;        
        parms = job.parms;
        fastkey = false;
        requestedCopies = 1;
        pages = 0;
        size = 0;
        sourceQueueResID = job.sourceQueueResID;
        bwPrintRuleAppliedAtRelease = job.bwPrintRuleAppliedAtRelease;
        duplexPrintRuleAppliedAtRelease = job.duplexPrintRuleAppliedAtRelease;
      }

      /// <summary>
      /// Control events such as timeout, testLock and lockReleased need only the printer; all job
      /// fields stay empty.
      /// </summary>
      public SpoolerEvent(SpoolerEventID _ID, string _PrinterSignID, string _SourceQueueResID)
      {
        ID = _ID;
        userName = string.Empty;
        PrinterSignID = _PrinterSignID;

        releaseId = null;
        JobID = null;
        trackId = null;
        JobLocation = null;
        JobName = null;
        parms = null;
        fastkey = false;
        requestedCopies = 1;
        pages = 0;
        size = 0;
        sourceQueueResID = _SourceQueueResID;
        bwPrintRuleAppliedAtRelease = false;
        duplexPrintRuleAppliedAtRelease = false;
      }

      /// <summary>
      /// Built from a release item when a job is submitted. Copies below 1 become 1 (0 gives 1, 3
      /// stays 3), a missing page count becomes 0, and parms come from the job info when the item
      /// has none.
      /// </summary>
      public SpoolerEvent(SpoolerEventID _ID, releaseItem _item, QueueInfo _queue)
      {        
        ID = _ID;
        userName = _item.jd.jobinfo.tenantUserId;
        releaseId = _item.releaseId;
        JobID = _item.jd.JobID;
        trackId = _item.trackId;
        PrinterSignID = _queue.printer.signId;
        JobLocation = _item.jobLocation;
        JobName = _item.jd.jobinfo.jobName;        
        // Only simple encryption sets fastkey, which later selects PixEncryptionType.Simple when
        // decrypting.
        fastkey = (_item.jd.jobinfo.encryption == encryptionType.simple);
        requestedCopies = _item.jd.jobinfo.requestedCopies < 1 ? 1 : _item.jd.jobinfo.requestedCopies;
        pages = !_item.jd.jobinfo.pageCount.HasValue ? 0 : _item.jd.jobinfo.pageCount.Value;
        size = _item.jd.jobinfo.printJobSize;
        if (_item.printJobParms == null)
          parms = new printJobParameters(_item.jd.jobinfo);
        else
          parms = _item.printJobParms;
        sourceQueueResID = _queue.resId;
        bwPrintRuleAppliedAtRelease = false;
        duplexPrintRuleAppliedAtRelease = false;
      }
    }

    /// <summary>
    /// Rows are indexed by SpoolerEventID and columns by s, so the row order must match the enum
    /// order exactly: newPrintJob, lockClaimed, lockNotClaimed, lockReleased, timeout,
    /// waitForLockTM, lockLost, testLock, printJobDone, printJobError, printDone, morePrintJobs.
    /// Columns are S0 to S4. Adding an event or a state means adding a row or a column here. A cell
    /// holding SpoolAction.__ still moves the state but runs no handler.
    /// </summary>
    private static StateTransition[,] stateEvent = new StateTransition[,]
    {
      { new StateTransition(QueueState.S1, SpoolAction.A1), new StateTransition(QueueState.S1, SpoolAction.A10), new StateTransition(QueueState.S2, SpoolAction.A10), new StateTransition(QueueState.S3, SpoolAction.A10), new StateTransition(QueueState.S4, SpoolAction.A10)  },
      { new StateTransition(QueueState.S0, SpoolAction.__), new StateTransition(QueueState.S3, SpoolAction.A2),  new StateTransition(QueueState.S2, SpoolAction.__), new StateTransition(QueueState.S3, SpoolAction.__), new StateTransition(QueueState.S4, SpoolAction.__)      },
      { new StateTransition(QueueState.S0, SpoolAction.__), new StateTransition(QueueState.S2, SpoolAction.A3),  new StateTransition(QueueState.S2, SpoolAction.__), new StateTransition(QueueState.S3, SpoolAction.__), new StateTransition(QueueState.S4, SpoolAction.__)      },
      { new StateTransition(QueueState.S0, SpoolAction.__), new StateTransition(QueueState.S3, SpoolAction.A4),  new StateTransition(QueueState.S3, SpoolAction.A4), new StateTransition(QueueState.S3, SpoolAction.__), new StateTransition(QueueState.S3, SpoolAction.__)      },
      { new StateTransition(QueueState.S0, SpoolAction.__), new StateTransition(QueueState.S1, SpoolAction.A11), new StateTransition(QueueState.S2, SpoolAction.A12), new StateTransition(QueueState.S3, SpoolAction.A5), new StateTransition(QueueState.S4, SpoolAction.__)       },
      { new StateTransition(QueueState.S0, SpoolAction.__), new StateTransition(QueueState.S4, SpoolAction.A6), new StateTransition(QueueState.S4, SpoolAction.A6), new StateTransition(QueueState.S3, SpoolAction.__), new StateTransition(QueueState.S4, SpoolAction.__)      },
      { new StateTransition(QueueState.S0, SpoolAction.__), new StateTransition(QueueState.S1, SpoolAction.__), new StateTransition(QueueState.S2, SpoolAction.__), new StateTransition(QueueState.S4, SpoolAction.__), new StateTransition(QueueState.S2, SpoolAction.A7)      },
      { new StateTransition(QueueState.S0, SpoolAction.__), new StateTransition(QueueState.S1, SpoolAction.A11), new StateTransition(QueueState.S2, SpoolAction.A11), new StateTransition(QueueState.S3, SpoolAction.__), new StateTransition(QueueState.S4, SpoolAction.__)    },
      { new StateTransition(QueueState.S0, SpoolAction.__), new StateTransition(QueueState.S1, SpoolAction.__), new StateTransition(QueueState.S2, SpoolAction.__), new StateTransition(QueueState.S3, SpoolAction.A8), new StateTransition(QueueState.S4, SpoolAction.A8)    },
      { new StateTransition(QueueState.S0, SpoolAction.__), new StateTransition(QueueState.S1, SpoolAction.__), new StateTransition(QueueState.S2, SpoolAction.__), new StateTransition(QueueState.S4, SpoolAction.A14), new StateTransition(QueueState.S4, SpoolAction.A13) },
      { new StateTransition(QueueState.S0, SpoolAction.__), new StateTransition(QueueState.S1, SpoolAction.__), new StateTransition(QueueState.S2, SpoolAction.__), new StateTransition(QueueState.S0, SpoolAction.A9), new StateTransition(QueueState.S0, SpoolAction.A9)      },      
      { new StateTransition(QueueState.S1, SpoolAction.A11), new StateTransition(QueueState.S1, SpoolAction.__), new StateTransition(QueueState.S2, SpoolAction.__), new StateTransition(QueueState.S3, SpoolAction.__), new StateTransition(QueueState.S4, SpoolAction.__)     },
    };

    /// <summary>
    /// Copies a job file to a network or file stream and returns the bytes written. Encrypted input
    /// goes through the decryptor, which reports its own count; plain input is copied in 51200-byte
    /// (50 KiB) reads until Read returns 0.
    /// </summary>
    public long sendJobData(Stream fileStream, Stream netStream, bool isEncrypted, bool fastKey)
    {
      long sentBytes = 0;

      if (isEncrypted)
      {
        // fastKey picks the Simple encryption type; otherwise Unknown is passed to the decryptor.
        using (PixDecryptorStream decryptionStream = new PixDecryptorStream(fileStream, DefaultValues.TenantID, (fastKey?PixEncryptionType.Simple:PixEncryptionType.Unknown)))
        {
          sentBytes = decryptionStream.DecryptStream(netStream);
        }
      }
      else
      {
        byte[] buffer = new byte[51200];
        
        long totalSize = 0;
        Int32 count = 0; 
        while ((count = fileStream.Read(buffer, 0, buffer.Length)) > 0)
        {          
          totalSize += count;
          netStream.Write(buffer, 0, count);                   
        }
        sentBytes = totalSize;
      }
      return sentBytes;
    }

    /// <summary>
    /// One attempt to deliver a single copy. It always returns the printJobDone event, and the
    /// outcome is in job.State: JobDone, JobInError, PrinterError or PrinterErrorRetry.
    /// </summary>
    private SpoolerEvent spoolOneTime(spoolJob job)
    {
      // defaulting to success
      SpoolerEvent evt = new SpoolerEvent(SpoolerEvent.SpoolerEventID.printJobDone, job);
      bool isError = false;
      Stream file = null;
      NetworkStream netStream = null;
      TcpClient clientSocket = null;
      int retryCount = 0;
      bool connected = false;

      try
      {
        Log.Debug("Spooler: Sending job to printer '{0}', jobName='{1}' : [{2} {3}]", job.signId, job.JobName, job.releaseId, DefaultValues.getResourceID(job.JobID));

        try
        {
          // An LPR send must announce the data length before the data, so when size is unknown the
          // file is decrypted into Stream.Null to measure it. It is then reopened because the
          // first read used up the stream.
          file = File.OpenRead(job.Joblocation);
          if (job.size == 0 && (!String.IsNullOrEmpty(job.lprQueue)))
          {
            using (PixDecryptorStream decryptionStream = new PixDecryptorStream(file, DefaultValues.TenantID, (job.fastkey ? PixEncryptionType.Simple : PixEncryptionType.Unknown)))
            {
              job.size = decryptionStream.DecryptStream(Stream.Null);
            }
            file.Close();
            file = File.OpenRead(job.Joblocation);
          }
        }
        catch (FileNotFoundException)
        {
          Log.Error("Spooler: The print file {0} was not found", job.Joblocation);
          AuditManager.AddAuditEvent(AuditErrorType.PrintFileNotFound, 0, string.Format("Print job {0} not found", job.Joblocation), job.signId, job.JobID, job.releaseId);
          isError = true;
        }
        catch (DirectoryNotFoundException)
        {
          Log.Error("Spooler: The print file directory {0} was not found", job.Joblocation);
          AuditManager.AddAuditEvent(AuditErrorType.PrintFileDirectoryNotFound, 0, string.Format("Print file directory {0} not found", job.Joblocation), job.signId, job.JobID, job.releaseId);
          isError = true;
        }
        catch (Exception ex)
        {
          Log.Error("Spooler: The print process got an unknown error.", ex);
          isError = true;
        }

        // A missing file or directory, or any other open error, ends the attempt as JobInError
        // with no connection made.
        if (isError)
        {
          job.State = spoolJobState.JobInError;
          return evt;
        }
        
        if (String.IsNullOrEmpty(job.IP))
        {
          job.State = spoolJobState.JobInError;
          AuditManager.AddAuditEvent(AuditErrorType.missingPrinterIP, 0, string.Format("Printer IP missing, signId = {0}", job.signId), job.signId, job.JobID, job.releaseId);
          return evt;
        }

        job.State = spoolJobState.JobConnecting;

        // The printer is read again so the protocol and redirect settings are current rather than
        // the copies taken when the job was queued.
        PrinterInfo printer = PrinterInfoUtils.GetPrinterInfoBySignId(job.signId);
        if (printer == null)
        {
          job.State = spoolJobState.PrinterError;
          AuditManager.AddAuditEvent(AuditErrorType.missingPrinter, 0, string.Format("Printer missing, signId = {0}", job.signId), job.signId, job.JobID, job.releaseId);
          return evt;
        }
        
        // Home-office printers on Windows go through the local Windows spooler instead of the
        // network path below; doPrintRedirect expects the IP field to hold a two-part backslash
        // path.
        if (OperatingSystem.IsWindows() && printer.homeOffice && printer.type == printerType.homeOffice) // redirect
        {
          job.State = spoolJobState.JobPrinting;
          if (doPrintRedirect(job, file))
            job.State = spoolJobState.JobDone;
          else
            job.State = spoolJobState.PrinterError;          
          return evt; // i.e. success on redirect
        }

        // Repeats the connect step until it succeeds or one of the exits inside gives up.
        connected = false;
        // Init the sockets used to print the file
        do
        {
          // reset SocketExceptionErrorCode
          int SocketExceptionErrorCode = 0;
          try
          {            
            // We assume that the network have been verified working before we get the spool job....
            isError = false;
            // Only RAW and LPR open a TCP socket here; IPP counts as connected because the IPP
            // client connects by itself. spoolTask never calls this method for Unknown or WSD.
            switch (printer.port.protocol)
            {
              case printProtocol.RAW:
              case printProtocol.LPR:
                // The first resolved address is used; a name with no addresses counts as a connect
                // error.
                NetworkAddress address = NetworkAddress.Parse(job.IP, false);
                if (address.getIPs().Count() > 0)
                {
                  IPAddress printerIP = address.getIPs()[0];
                  IPEndPoint printerPort = new IPEndPoint(printerIP, job.printPort);

                  clientSocket = new TcpClient(printerIP.AddressFamily);
                  clientSocket.NoDelay = true;
                  // 60000 ms bounds every Receive on this socket: the LPR acknowledgements and the
                  // drain in the finally block.
                  clientSocket.ReceiveTimeout = 60000;
                  clientSocket.Connect(printerPort);

                  if (!running)
                    return evt;

                  connected = true;
                }
                else
                  isError = true;
                break;
              case printProtocol.IPP:
              case printProtocol.IPPEncrypted:
                connected = true;
                break;
              case printProtocol.Unknown:
              case printProtocol.WSD:
              default:
                break;
            } // switch
          }
          catch (SocketException sockex)
          {
            Log.Error("Spooler: Error connection to printer on {0}, CC = {1}. Retry = {2}", job.IP, sockex.ErrorCode, retryCount);
            SocketExceptionErrorCode = sockex.ErrorCode;
            if (clientSocket != null)
              clientSocket.Close();
            clientSocket = null;
            isError = true;            
          }
          catch (Exception ex)
          {
            Log.Error("Spooler: Exception connecting to printer on {0}. Retry = {1}", job.IP, retryCount);
            Log.Error("Spooler: Exception:", ex);
            if (clientSocket != null)
              clientSocket.Close();
            clientSocket = null;
            isError = true;            
          }

          if (!running)
            return evt;

          if (!connected)
          {
            // Gives up once a failure happens with retryCount already at 5, so there are at most
            // six attempts with five 10-second pauses between them. It posts printJobError itself
            // and returns printJobDone, which spoolTask posts next.
            if (retryCount >= 5 && isError)
            {
              job.State = spoolJobState.PrinterErrorRetry;
              SpoolerEvent errEvt = new SpoolerEvent(SpoolerEvent.SpoolerEventID.printJobError, job); 
              EvtQ.EnqEvent(errEvt);
              AuditManager.AddAuditEvent(AuditErrorType.printerConnectionError, SocketExceptionErrorCode, string.Format("Printer connection error, signId = {0}", job.signId), job.signId, job.JobID, job.releaseId);
              return evt;
            }

            StatisticalManager.StatMgr.printerError(job.IP);
            
            retryCount++;
            Thread.Sleep(10000);
            if (!running)
              return evt;

            // Between attempts the printer is re-read, so a changed IP, port or LPR queue name is
            // used on the next try.
            printer = PrinterInfoUtils.GetPrinterInfoBySignId(job.signId);
            if (printer == null)
            {
              job.State = spoolJobState.PrinterError;
              AuditManager.AddAuditEvent(AuditErrorType.missingPrinter, 0, string.Format("Printer missing, signId = {0}", job.signId), job.signId, job.JobID, job.releaseId);
              return evt;
            }
            job.IP = printer.ipAddress;
            job.printPort = printer.port.printPort;
            job.lprQueue = printer.port.LPRqueueName;
          }
        }
        while (!connected);
        

        job.State = spoolJobState.JobPrinting;

        // Only files ending in .ipps are decrypted while sending; others are copied unchanged.
        bool isEncryptedFile = job.Joblocation.EndsWith(".ipps");

        try
        {
          long bytesSent = 0;
          switch (printer.port.protocol)
          {
            case printProtocol.RAW:
              netStream = clientSocket.GetStream();
              bytesSent = sendJobData(file, netStream, isEncryptedFile, job.fastkey);
              if (!running)
                return evt;
              break;

            case printProtocol.LPR:
              netStream = clientSocket.GetStream();
              // The increment happens inside the log arguments, so doSendLPR receives the new
              // number.
              Log.Info("Spooler: Sending job as LPR. Queue: {0}, jobNumber: {1}, printer: {2}", job.lprQueue, lprJobNumber += 1, job.IP);
              if (!doSendLPR(clientSocket.Client, job, lprJobNumber))
              {
                Log.Info("Spooler: Error sending job as LPR: {0} on printer on {1}", job.lprQueue, job.IP);
                throw new Exception("LPR error");
              }
              bytesSent = sendJobData(file, netStream, isEncryptedFile, job.fastkey);
              if (!running)
                return evt;

              // A single zero byte after the data file ends it in the LPR exchange.
              byte[] endJob = new byte[1];
              endJob[0] = 0;
              clientSocket.Client.Send(endJob);
              break;

            case printProtocol.IPP:           
            case printProtocol.IPPEncrypted:
              // For IPP the job is first written decrypted to a secure temp file, then read back
              // and sent by IPPClient, and the temp file is deleted after sending.
              string tempFile = SecureTempManager.GetTempFileName();

              // Write file for printing
              using (FileStream writeStream = new FileStream(tempFile, FileMode.Open))
              {
                bytesSent = sendJobData(file, writeStream, isEncryptedFile, job.fastkey);                
              }

              // Read file
              DefaultValues.ErrorCodes result;
              using (FileStream readStream = new FileStream(tempFile, FileMode.Open))
              {
                result = IPPClient.sendIPPPrintJob(printer, readStream, job.JobName, job.userName, job.parms, job.requestedCopies);
              }

              File.Delete(tempFile);

              if (result != DefaultValues.ErrorCodes.ok)
              {
                // missingResource is treated as a printer without IPP support and ends as
                // PrinterError.
                if (result == DefaultValues.ErrorCodes.missingResource)
                {
                  // The printer does not support IPP.
                  job.State = spoolJobState.PrinterError;
                  AuditManager.AddAuditEvent(AuditErrorType.printerNotSupportingIPP, 0, string.Format("Printer not supporting IPP, signId = {0}", job.signId), job.signId, job.JobID, job.releaseId);
                  return evt;
                }
                
                // Any other IPP result is thrown as a SocketException carrying the code, and the
                // catch below turns it into PrinterError.
                throw new SocketException((int)result);
              }

              IPPClient.waitForJobCompletion(printer);
              break;
            default:
              break;
          } // switch

          Log.Debug("Spooler: Sent {0} bytes to prt: {1}", bytesSent, job.IP);
        } // try
        catch (Exception ex)
        {
          Log.Error("Spooler: Exception transferring data to printer. Job: {0}. IP: {1}", DefaultValues.getResourceID(job.JobID), job.IP);
          Log.Error("Spooler: Exception:", ex);
          // Any failure during transfer, LPR handshake errors included, ends as PrinterError and
          // adds a connection-lost audit entry.
          job.State = spoolJobState.PrinterError;
          AuditManager.AddAuditEvent(AuditErrorType.printerConnectionLost, 0, string.Format("Printer connection lost, signId = {0}, IP = {1}", job.signId, job.IP), job.signId, job.JobID, job.releaseId);
          StatisticalManager.StatMgr.printerError(job.IP);
          return evt;
        }

        job.State = spoolJobState.JobDone;        
      }
      finally
      {
        // Also runs on every early return above. A TCP job shuts down its sending side, waits 500
        // ms, then reads until the printer closes (Receive returns 0) or a receive fails, before
        // closing the stream and socket.
        Log.Debug("Spooler: Done sending job");
        if (file != null)
          file.Close();

        if (clientSocket != null)
        {
          Log.Debug("Spooler: sending shutdown");
          clientSocket.Client.Shutdown(SocketShutdown.Send);
          Thread.Sleep(500);
          byte[] data = new byte[1024];
          int dataCount = 0;
          try
          {
            while ((dataCount = clientSocket.Client.Receive(data)) > 0)
            {
              Log.Debug("Spooler: receiving data, size: {0}", dataCount);
            }
          }
          catch (Exception ex)
          {
            Log.Debug("Spooler: waiting for data, ex: {0}", ex.Message);
          }
          Log.Debug("Spooler: Closing Stream");
          if (netStream != null)
            netStream.Close();
          Log.Debug("Spooler: Closing Socket");
          clientSocket.Close();
        }
      }
      return evt;
    }

    /// <summary>
    /// Pool callback for the head job of a queue. Each path ends with one EnqEvent of the outcome
    /// event, which the state machine handles as printJobDone.
    /// </summary>
    private void spoolTask(object e)
    {
      spoolJob job = (spoolJob)e;

      SpoolerEvent evt = null;
      Log.Debug("Spooler: Task started for printer {0}, job {1}", job.signId, DefaultValues.getResourceID(job.JobID));

      try
      {
        PrinterInfo printer = PrinterInfoUtils.GetPrinterInfoBySignId(job.signId);
        if (printer == null)
        {
          job.State = spoolJobState.PrinterError;
          AuditManager.AddAuditEvent(AuditErrorType.missingPrinter, 0, string.Format("Printer missing, signId = {0}", job.signId), job.signId, job.JobID, job.releaseId);
          evt = new SpoolerEvent(SpoolerEvent.SpoolerEventID.printJobDone, job);
          EvtQ.EnqEvent(evt);
          Log.Debug("Spooler: Task stopped, error");
          return; // error
        }

        // Print Rules
        UserInfo jobOwner = UserInfoUtil.getUserInfo(job.userName);
        // Print rules depend on the owner's groups, so an owner with no local record or Uri gets
        // none.
        if (jobOwner == null || string.IsNullOrEmpty(jobOwner.Uri))
        {
          // Job owner not known locally - Skipping Print Rules
          Log.Warning("Spooler: Job owner '{0}' is not known locally. Skipping Print Rules.", job.userName);
        }
        else
        {
          // Only IPP sends parms such as color and duplex to the printer, so other protocols skip
          // the rules.
          if (printer.port.protocol != printProtocol.IPP && printer.port.protocol != printProtocol.IPPEncrypted)
          {
            // Printer does not support Print Rules - skipping Print Rules
            Log.Warning("Spooler: Printer '{0}' is configured to use protocol '{1}', which does not support Print Rules. Skipping Print Rules.", printer.signId, printer.port.protocol);
          }
          else
          {
            int applicableBWPrintRulesCount;
            int applicableDuplexPrintRulesCount;
            // Counts the black-and-white and duplex rules that match the owner's groups and the
            // job's page count.
            PrintRuleUtils.GetPrintRulesMatchingUserAndJob(jobOwner.groups, job.pages, out applicableBWPrintRulesCount, out applicableDuplexPrintRulesCount);

            // Enforce BW
            if (applicableBWPrintRulesCount > 0)
            {
              Log.Debug("Spooler: Found Print Rules ({0}) for user '{1}' to enforce BW", applicableBWPrintRulesCount, job.userName);
              // A color job becomes black and white and is flagged as changed at release; a job
              // already in black and white stays unflagged.
              if (job.parms.color == true)
              {
                job.parms.color = false;
                job.bwPrintRuleAppliedAtRelease = true;
              }
              else
              {
                Log.Debug("Spooler: No need to enforce BW by Print Rules, as job is already BW.");
              }
            }
            // else - No Print Rules found that should be applied

            // Enforce Duplex
            if (applicableDuplexPrintRulesCount > 0)
            {
              Log.Debug("Spooler: Found Print Rules ({0}) for user '{1}' to enforce Duplex", applicableDuplexPrintRulesCount, job.userName);
              if (!printer.duplexSupport)
              {
                Log.Warning("Spooler: Can't enforce duplex by Print Rules, as printer does not support duplexing.");
              }
              else
              {
                // Unset or simplex jobs are switched to duplex and flagged; jobs already in duplex
                // are left as they are.
                if (job.parms.duplex == null || job.parms.duplex == printDuplex.simplex)
                {
                  job.parms.duplex = printDuplex.duplex;
                  job.duplexPrintRuleAppliedAtRelease = true;
                }
                else
                {
                  Log.Debug("Spooler: No need to enforce duplex by Print Rules, as job is already duplex.");
                }
              }
            }
            // else - No Print Rules found that should be applied
          }
        }
        
        // RAW and LPR send each copy as a separate attempt and stop at the first one that does not
        // end in JobDone. Example: with 3 copies and a failure on the second, the log shows "Error
        // after 2 of 3 copies", and the copy already sent stays printed. IPP sends once and passes
        // requestedCopies to the printer.
        switch (printer.port.protocol)
        {
          case printProtocol.RAW:
          case printProtocol.LPR:

          for (int i = 0; i < job.requestedCopies; i++)
          {
            evt = spoolOneTime(job);
            if (job.State == spoolJobState.JobDone)
            {
              if (job.requestedCopies > 1)
              {
                Log.Debug("Spooler: Printed {0} of {1} copies", i+1, job.requestedCopies);
              }
            }
            else
            {
              if (job.requestedCopies > 1)
              {
                Log.Debug("Spooler: Error after {0} of {1} copies", i + 1, job.requestedCopies);
              }

              EvtQ.EnqEvent(evt);
              return;
            }
          } // for
          break; // switch

          case printProtocol.IPP:
          case printProtocol.IPPEncrypted:
          evt = spoolOneTime(job);          
          break;

          case printProtocol.Unknown:
          case printProtocol.WSD:
          default:
          // Unsupported protocols end as PrinterError without sending anything.
          job.State = spoolJobState.PrinterError;
          evt = new SpoolerEvent(SpoolerEvent.SpoolerEventID.printJobDone, job);
          break;
        }
      }
      catch (Exception spoolex)
      {
        Log.Error("Spooler: The print process got an unknown error.", spoolex);
        // An unexpected exception marks the job JobInError and still posts printJobDone, so the
        // queue moves on.
        job.State = spoolJobState.JobInError;
        evt = new SpoolerEvent(SpoolerEvent.SpoolerEventID.printJobDone, job);
      }
      EvtQ.EnqEvent(evt);
      Log.Debug("Spooler: Task stopped");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private bool doPrintRedirect(spoolJob job, Stream fileStream)
    {
      bool res = false;
      try
      {
        // Example: a value like \\srv\prn splits into "srv" and "prn", and the second part is used
        // as the Windows printer name; anything other than two parts fails.
        string[] parts = job.IP.Split(new char[] {'\\'}, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Count() != 2)
          return res;

        Log.Info("Spooler: redirect, decrypting job to printer on {0}", job.IP);
        // Always decrypts, with no check of the .ipps extension, and streams the result into
        // WinSpool.PrintRAW; any exception gives false.
        using (PixDecryptorStream decryptionStream = new PixDecryptorStream(fileStream, DefaultValues.TenantID, (job.fastkey?PixEncryptionType.Simple:PixEncryptionType.Unknown)))
        {
          WinSpool.JOB_INFO_2W jobInfo = WinSpool.PrintRAW(parts[1], job.JobName, job.userName, decryptionStream);
          Log.Info("Spooler: redirect, Sent {0} bytes (spooler jobsize is {1} bytes) to printer on {2}", job.size, jobInfo.Size, job.IP);
        }
        res = true;
      }
      catch (Exception ex)
      {
        Log.Error("Spooler: redirect, ex: {0}", ex.Message);
      }
      return res;
    }

    /// <summary>
    /// Runs the LPR receive-job exchange. Each command is sent and must be answered by exactly one
    /// zero byte, or the method returns false. The caller then sends the data file and its closing
    /// zero byte.
    /// </summary>
    private bool doSendLPR(Socket client, spoolJob job, int lprJobNumber)
    {
      byte[] sendBuffer = new byte[0];
      byte[] controlFile = new byte[0];
      byte[] recvBuffer = new byte[1];
      string printCmd = "";
      // File names carry three digits, so job number 1234 becomes 234 and 7 becomes 007, as in
      // dfA007 followed by the machine name.
      int realJobNumber = lprJobNumber % 1000;
      printCmd = string.Format("{0}\n", job.lprQueue);
      sendBuffer = new byte[1 + printCmd.Length];
      // 0x02 followed by the queue name and a newline asks the printer to receive a job for that
      // queue.
      sendBuffer[0] = 0x02;
      Encoding.ASCII.GetBytes(printCmd, 0, printCmd.Length, sendBuffer, 1);

      // Send print job
      client.Send(sendBuffer);
      if (client.Receive(recvBuffer, recvBuffer.Length, SocketFlags.None) != recvBuffer.Length)
        return false;
      if (recvBuffer[0] != 0)
        return false;

      // Control file lines: host, user, job name, print the data file with l, unlink it with U,
      // and the banner name. All of them refer to the same dfA name announced later.
      printCmd = string.Format("H{0}\nPAdministrator\nJTorrarioJob\nldfA{1:000}{0}\nUdfA{1:000}{0}\nNTorrarioJob\n", DefaultValues.MachineName(), realJobNumber);
      controlFile = new byte[printCmd.Length + 1];
      controlFile[printCmd.Length] = 0;
      Encoding.ASCII.GetBytes(printCmd, 0, printCmd.Length, controlFile, 0);
      // The announced control-file length excludes the trailing zero byte, which is still sent as
      // the end marker after the file.
      printCmd = string.Format("{0} cfA{1:000}{2}\n", controlFile.Length - 1, realJobNumber, DefaultValues.MachineName());
      sendBuffer = new byte[1 + printCmd.Length];
      sendBuffer[0] = 0x02;
      Encoding.ASCII.GetBytes(printCmd, 0, printCmd.Length, sendBuffer, 1);

      // Send control file header
      client.Send(sendBuffer);
      if (client.Receive(recvBuffer, recvBuffer.Length, SocketFlags.None) != recvBuffer.Length)
        return false;
      if (recvBuffer[0] != 0)
        return false;

      client.Send(controlFile);
      if (client.Receive(recvBuffer, recvBuffer.Length, SocketFlags.None) != recvBuffer.Length)
        return false;
      if (recvBuffer[0] != 0)
        return false;

      // 0x03 announces the data file with its byte count from job.size; the data itself follows
      // from the caller.
      printCmd = string.Format("{0} dfA{1:000}{2}\n", job.size, realJobNumber, DefaultValues.MachineName());
      sendBuffer = new byte[1 + printCmd.Length];
      sendBuffer[0] = 0x03;
      Encoding.ASCII.GetBytes(printCmd, 0, printCmd.Length, sendBuffer, 1);

      // Send length and dataqueuename for job
      client.Send(sendBuffer);
      if (client.Receive(recvBuffer, recvBuffer.Length, SocketFlags.None) != recvBuffer.Length)
        return false;
      if (recvBuffer[0] != 0)
        return false;

      return true;
    }

    /// <summary>
    /// Public entry point. It only posts newPrintJob; queue lookup and creation happen later on the
    /// spooler thread.
    /// </summary>
    public void PrintJob(releaseItem _item, QueueInfo _queue)
    {      
      EvtQ.EnqEvent(new SpoolerEvent(SpoolerEvent.SpoolerEventID.newPrintJob, _item, _queue));
    }

    /// <summary>
    /// Matches on release id plus job id, first among events not yet handled and then among jobs
    /// already in a queue.
    /// </summary>
    public bool IsItemQueuedForPrinting(releaseItem _item)
    {
      // first in event queue
      if (EvtQ.getElements().Find(se => { 
        return (se.releaseId == _item.releaseId && se.JobID == _item.jd.JobID); 
      }) != null)
        return true;

      // not in event queue. Check printqueue
      lock (QueuesLock)
      { 
        foreach (JobQueue queue in Queues)
        {
          foreach (spoolJob job in queue.jobfiles)
          {
            if (job.releaseId == _item.releaseId && job.JobID == _item.jd.JobID)
              return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Rewrites the ids of matching jobs already in queues. Events still waiting in EvtQ keep the
    /// old ids.
    /// </summary>
    public void ChangePrintJobIDs(string oldReleaseId, string oldJobId, releaseItem newItem)
    {
      lock (QueuesLock)
      {
        foreach (JobQueue queue in Queues)
        {
          foreach (spoolJob job in queue.jobfiles)
          {
            if (job.releaseId == oldReleaseId && job.JobID == oldJobId)
            {
              job.releaseId = newItem.releaseId;
              job.JobID = newItem.jd.JobID;
            }
          }
        }
      }
    }

    /// <summary>
    /// Takes a pushed JSON array of printer ids. For each queue whose printer ID contains the id as
    /// a substring, it posts lockReleased: in S1 or S2 this starts printing through LockReleased,
    /// and in S3 or S4 it only moves the state to S3.
    /// </summary>
    public void UpdateLock(string _JSON)
    {
      if (!String.IsNullOrEmpty(_JSON))
      {
        try
        {
          List<updLock> updLocks = JsonConvert.DeserializeObject<List<updLock>>(_JSON);
          Log.Debug("Spooler: UpdateLocks, count: {0}", updLocks.Count());
          lock (QueuesLock)
          {
            foreach (updLock updLockEntry in updLocks)
            {
              if (!String.IsNullOrEmpty(updLockEntry.printerId))
              {
                JobQueue queue = Queues.Find(q => { return (q.printerInfo.ID != null && q.printerInfo.ID.Contains(updLockEntry.printerId)); });
                if (queue != null)
                {
                  EvtQ.EnqEvent(new SpoolerEvent(SpoolerEvent.SpoolerEventID.lockReleased, queue.printerSignID, null));
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          Log.Error("Spooler: UpdateLocks, ex: {0},JSON: {1}", ex.Message, _JSON);
        }
      }
    }

    /// <summary>
    /// Posts testLock for every queue; only queues in S1 or S2 act on it, through testLock.
    /// </summary>
    public void testLocks()
    {
      lock (QueuesLock)
      {
        foreach (JobQueue queue in Queues)
        {
          EvtQ.EnqEvent(new SpoolerEvent(SpoolerEvent.SpoolerEventID.testLock, queue.printerSignID, null));
        }
      }
    }

    /// <summary>
    /// Returns a JSON list of queued jobs, limited to one user when userName is non-empty.
    /// PrinterError and PrinterErrorRetry are both reported as retry, and any exception gives null.
    /// </summary>
    public string getCurrentJobs(string userName)
    {
      string JSON = null;
      List<SpoolerInformation.spoolInfo> spoolInfoList = new List<SpoolerInformation.spoolInfo>();
      StringBuilder sb = new StringBuilder();

      try
      {
        lock (QueuesLock)
        {
          foreach (JobQueue queue in Queues)
          {
            if (queue.jobfiles.Count() > 0)
            {
              foreach (spoolJob job in queue.jobfiles)
              {
                if (!String.IsNullOrEmpty(userName))
                {
                  if (job.userName != userName)
                    continue;
                }

                SpoolerInformation.spoolInfo spi = new SpoolerInformation.spoolInfo();
                spi.printerName = queue.printerInfo.name;
                spi.startTime = job.spoolTime; ;
                spi.jobName = job.JobName;
                spi.pages = job.pages;
                spi.size = job.size;
                switch (job.State)
                {
                  case spoolJobState.JobWait: spi.state = SpoolerInformation.spoolState.wait; break;
                  case spoolJobState.JobLock: spi.state = SpoolerInformation.spoolState.locking; break;
                  case spoolJobState.JobPrinting: spi.state = SpoolerInformation.spoolState.printing; break;
                  case spoolJobState.JobInError: spi.state = SpoolerInformation.spoolState.error; break;
                  case spoolJobState.JobConnecting: spi.state = SpoolerInformation.spoolState.connecting; break;
                  case spoolJobState.PrinterErrorRetry: spi.state = SpoolerInformation.spoolState.retry; break;
                  case spoolJobState.PrinterError: spi.state = SpoolerInformation.spoolState.retry; break;
                  case spoolJobState.JobDone: spi.state = SpoolerInformation.spoolState.done; break;
                }
                spoolInfoList.Add(spi);
              }
            }
          }
        }
        JSON = JsonConvert.SerializeObject(spoolInfoList);
      }
      catch { }
      return JSON;
    }

    /// <summary>
    /// Runs on a timer thread, so it only posts events, one timeout per queue, while holding
    /// QueuesLock.
    /// </summary>
    public void TimeEvent(Object source, ElapsedEventArgs e)
    {
      lock (QueuesLock)
      {
        foreach (JobQueue queue in Queues)
        {
          SpoolerEvent _evt = new SpoolerEvent(SpoolerEvent.SpoolerEventID.timeout, queue.printerSignID, null);
          EvtQ.EnqEvent(_evt, true);
        }
      }
    }

    public void Start()
    {
      Log.Info("Starting Spooler");
      // A new thread runs SpoolerRun and sets running to true as it starts.
      SpoolerThread = new Thread(SpoolerRun);
      SpoolerThread.Name = "Spooler Thread";
      SpoolerThread.Start();
    }

    public void Stop()
    {
      Log.Info("Stopping Spooler");

      lock (SpoolerWrkThreadPoolLock)
      {
        // Cleared under the pool lock, so any handler already inside that lock finishes its
        // submission first and no later one can queue work.
        running = false;
      }

      // wait for all work items to be done
      while (SpoolerWrkThreadPool.CurrentWorkItemCount > 0)
      {
        // Workers notice the cleared flag at their checks and return early, so this polling loop
        // ends once the in-flight tasks return.
        Log.Debug("Spooler: Waiting for work items to finish ({0})...", SpoolerWrkThreadPool.CurrentWorkItemCount);
        Thread.Sleep(1000);
      }

      // Called only after the pool is idle; the spooler thread is passed along with the queue.
      EvtQ.Dispose(true, SpoolerThread);
      Log.Info("Spooler stopped");
    }   
  }
  
}
