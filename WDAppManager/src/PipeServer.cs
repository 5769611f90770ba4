/*
 * Serves one named pipe on its own worker thread and passes the strings clients send to
 * PipeManager.Notify. Each loop pass creates a message-mode pipe named from threadId and waits for
 * a client. It writes serverIdString as a greeting, reads a count, then reads that many strings,
 * and closes the pipe before starting over. Up to PipeManager.numThreads instances may share the
 * pipe name. Start creates and starts the worker; Stop waits half a second for it, then aborts it.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using System.IO.Pipes;
using WDAppPlugin;
using WDLocale;
using WDLog;


namespace WDAppManager
{
    public class PipeServer
    {
        /// <summary>
        /// Greeting written to each client before anything is read from it.
        /// </summary>
        public static string serverIdString = @"WDAppManagerPipeServer";
        public volatile bool terminated = false;

        private volatile bool threadRunning = false;
        private volatile Thread workerThread = null;
        /// <summary>
        /// Suffix for both the pipe name and the thread name.
        /// </summary>
        public volatile int threadId = -1;

        public PipeServer(int id)
        {
            threadId = id;
        }

        /// <summary>
        /// Waits up to 500 ms for the worker, then aborts it; a ThreadAbortException is swallowed
        /// and other system exceptions are logged. Does nothing when no worker was started or it
        /// has already ended.
        /// </summary>
        public void Stop()
        {
            if (workerThread != null && workerThread.IsAlive)
            {
                if (!workerThread.Join(500))
                {
                    try
                    {
                        workerThread.Abort();
                    }
                    catch (ThreadAbortException)
                    {
                    }
                    catch (SystemException e)
                    {
                        Log.Logger.LogError(e.Message, @"WDAppManager.PipeManager.Stop - Exception", null);
                    }
                }
            }
        }

        public void Start()
        {
            // Each call makes a new thread; the field keeps only the latest one for Stop.
            workerThread = new Thread(new ThreadStart(PipeWorkerFunction));
            workerThread.Name = String.Format(@"WDAppManagerPipe Thread ID:({0})", threadId);
            workerThread.Start();
        }

        private void PipeWorkerFunction()
        {

            Log.Logger.Log(String.Format(@"Thread ID:({0}) running", threadId), @"WDAppManager.PipeManager.PipeWorkerFunction", null);
            threadRunning = true;
            while (threadRunning)
            {
                NamedPipeServerStream pipeServer = null;
                try
                {
                    // Example: threadId 2 gives the pipe name WDAppManagerMessagePipe2.
                    String threadPipeName = String.Format(@"WDAppManagerMessagePipe{0}", threadId);
                    pipeServer = new NamedPipeServerStream(
                    threadPipeName, PipeDirection.InOut, PipeManager.numThreads, PipeTransmissionMode.Message, PipeOptions.Asynchronous);

                    // Blocks this thread until a client connects.
                    pipeServer.WaitForConnection();

                    StreamString ss = new StreamString(pipeServer);

                    ss.WriteString(serverIdString);

                    Int32 clientCount = 0;
                    // A count that doesn't parse skips the reads and Notify. A count of 3 reads up
                    // to three strings and stops early if the client disconnects.
                    if (Int32.TryParse(ss.ReadString(), out clientCount))
                    {
                        List<string> clientList = new List<string>();
                        for (int i = 0; i < clientCount && pipeServer.IsConnected; i++)
                        {
                            clientList.Add(ss.ReadString());
                        }
                        // The strings reach PipeManager.Notify in the order they were received.
                        PipeManager.Notify(clientList.ToArray());
                    }

                    pipeServer.Close();
                    pipeServer.Dispose();
                }
                catch (ThreadAbortException)
                {
                }
                catch (SystemException e)
                {
                    // Errors are logged and the loop opens a new pipe.
                    Log.Logger.LogError(e.Message, "WDAppManager.PipeManager.PipeWorkerFunction - while Exception", null);
                }
                finally
                {
                    // A pipe left open by an exception or an abort is closed too, so its instance
                    // is free for the next one.
                    if (pipeServer != null)
                        pipeServer.Dispose();
                }
            }
            Log.Logger.Log(String.Format(@"Thread ID:({0}) terminated", threadId), @"WDAppManager.PipeManager.PipeWorkerFunction", null);
            // Marks that the worker loop has exited.
            terminated = true;
        }

    }
}
