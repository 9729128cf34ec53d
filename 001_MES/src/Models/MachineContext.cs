/*
 * Runs one machine on a background thread. It connects through the OPC UA manager, retrying every
 * 5 seconds, then initializes the jobs and subscribes to the tags they read. After that it watches
 * the keep-alive job. Each value change is passed to every job's ValueChanged and then every job's
 * Run, under a lock on this record that the keep-alive watchdog also takes. Jobs must be assigned
 * before StartInThread, and Stop ends the loops and disconnects the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MES.DAL;
using MES.Jobs;
using MES.Managers;
using MES.Properties;
using Opc.UaFx;
using OpcUA.Common;

namespace MES.Models;

public record MachineContext(MachineConfig Config, OpcUaManager OpcUaManager)
{
   private Thread? runThread = null;
   /// <summary>
   /// Cleared by Stop or when the client is found disposed, and both loops check it to end.
   /// </summary>
   private bool _running = false;

   public List<IJob> Jobs { get; set; }
   public IKeepAliveJob KeepAliveJob { get; set; }

   public void StartInThread()
   {
      _running = true;
      // The barrier publishes _running = true before the new thread reads it.
      Interlocked.MemoryBarrier();

      runThread = new Thread(ThreadRun);
      runThread.IsBackground = true;
      runThread.Start();
   }

   private void ThreadRun()
   {
      try
      {
         OpcUaManager.Init(this);
         while (!OpcUaManager.Connected && _running)
         {
            try
            {
               OpcUaManager.Connect();
            }
            catch (ObjectDisposedException e)
            {
               // A disposed OpcClient cannot be connected again, so the thread stops instead of
               // retrying.
               if (e.ObjectName == "OpcClient")
               {
                  _running = false;
               }
               else
               {
                  Log.WriteException(e, this);
                  Thread.Sleep(5000);
               }
            }
            catch (Exception e)
            {
               Log.WriteException(e, this);
               Thread.Sleep(5000);
            }

            if (!_running)
               return;
         }

         foreach (var job in Jobs)
         {
            job.Init(force: false);
         }
         
         List<OpcNodeId> tagsToRead = new List<OpcNodeId>();
         foreach (var job in Jobs)
         {
            tagsToRead.AddRange(job.GetReadTagNames());
         }

         // Subscribing first means a change raised while the tags are being added already reaches
         // the jobs.
         OpcUaManager.ValueChanges += OpcUaManagerOnValueChanges;
         OpcUaManager.AddReadTags(tagsToRead);

         while (_running)
         {
            try
            {
               Thread.Sleep(500);

               // KeepAliveJob's constructor sets this property; until one has been built, this
               // watchdog stays idle.
               if (KeepAliveJob == null)
               {
                  continue;
               }

               if (!OpcUaManager.Connected)
               {
                  continue;
               }

               // Duration keeps the age positive even if the recorded time lies ahead of UtcNow.
               // Past 30 seconds the keep-alive is forced under the same lock as value handling.
               TimeSpan ts = (DateTime.UtcNow - KeepAliveJob.LastKeepAliveWriteDateTime).Duration();
               
               if (ts > TimeSpan.FromSeconds(30))
               {
                  lock (this)
                  {
                     KeepAliveJob.ForceRun();
                  }
               }
            }
            catch (Exception e)
            {
               Log.WriteException(e, this);
               if (Debugger.IsAttached)
               {
                  Debugger.Break();
               }
            }
         }
      }
      catch (Exception e)
      {
         Log.WriteException(e, this);
      }
      finally
      {
         // Marks the context as not running however the thread ends.
         _running = false;
      }
   }

   public void Stop()
   {
      try
      {
         _running = false;
         OpcUaManager.ValueChanges -= OpcUaManagerOnValueChanges;

         OpcUaManager.Client.Disconnect();
         OpcUaManager.Client.Dispose();
      }
      catch
      {
         // ignored;
      }
   }


   private void OpcUaManagerOnValueChanges(ObcValueChange obcValueChange)
   {
      // Every job sees the change before any job runs, and one job's exception is logged without
      // stopping the rest.
      lock (this)
      {
         foreach (IJob job in Jobs)
         {
            try
            {
               job.ValueChanged(obcValueChange);
            }
            catch (Exception e)
            {
               Log.Error($"Exception when calling {nameof(IJob.ValueChanged)}() on job {job.GetType().Name}: {e.Message}", this);
            }
         }

         foreach (IJob job in Jobs)
         {
            try
            {
               job.Run();
            }
            catch (Exception e)
            {
               Log.Error($"Exception when calling {nameof(IJob.Run)}() on job {job.GetType().Name}: {e.Message}\r\n{e.StackTrace}", this);
            }
         }
      }
   }
}
