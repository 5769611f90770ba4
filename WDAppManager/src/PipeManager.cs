/*
 * Runs a fixed number of pipe servers and passes notifications between them and the model. Notify
 * routes incoming parameter arrays to the model one call at a time under a lock. PostNotification
 * hands a notification to the registered handler on a thread-pool thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO.Pipes;
using System.Threading;
using WDNotify.Factories;
using WDNotify.Functions;

namespace WDAppManager
{
    public class PipeManager
    {
        public PipeManager()
        {
            servers = new PipeServer[numThreads];
        }

        public void Start()
        {
            Log.Logger.Log("Starting pipe servers", "WDAppManager.PipeManager.Start");
            for (int i = 0; i < numThreads; i++)
            {
                // The static counter gives each server a sequential id across all managers and
                // Start calls. With two servers, a first Start makes ids 0 and 1, and a second
                // makes ids 2 and 3.
                servers[i] = new PipeServer(serversCreated++);
                servers[i].Start();
            }
        }

        public void Stop()
        {
            Log.Logger.Log("Stopping pipe servers", "WDAppManager.PipeManager.Stop");
			for (int i = 0; i < numThreads; i++)
            {
                // The null check lets Stop run before Start without error.
                if (servers[i] != null)
                {
                    servers[i].Stop();
                }
            }
        }

        private volatile PipeServer[] servers;
        public static int numThreads = 2;
        public static int serversCreated = 0; 
        private static object notifyLock = new Object();

        public static void Notify(string[] parameters)
        {
            Log.Logger.Log("parameters=" + parameters.ToString(), "WDAppManager.PipeManager.Notify");
            // The lock makes routing calls from the servers run one after another rather than in
            // parallel.
            lock (notifyLock)
            {
                try
                {
                    Model.Instance.RouteExternalNotification(parameters);
                }
                catch (System.Exception ex)
                {
                    Log.Logger.LogError("threw exception", "WDAppManager.PipeManager.Notify", ex);
                }
            }
        }

        private static NotifyHandler _callback = null;
        public static void PostNotification(IWDNotification notification)
        {
            WaitCallback logNotification = (object state) =>
            {
                NotifyHandler callback = null;
                // The handler is read into a local once, so the null check and the call use the
                // same value even if _callback changes between them.
                Interlocked.Exchange(ref callback, _callback);
                if (null != callback) callback(state as IWDNotification);
            };
            ThreadPool.QueueUserWorkItem(logNotification, notification);
        }
    }
}
