using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace WelmeTec
{
    /// <summary>
    /// Takes the HTTP requests on AgentConfig.Port into one queue that AgentConfig.ThreadCount worker
    /// threads answer.
    /// </summary>
    internal class ListenerServer
    {
        private readonly Queue<HttpListenerContext> contextQueue = new Queue<HttpListenerContext>();
        private readonly List<WorkerThread> workers = new List<WorkerThread>();
        private readonly ManualResetEvent readyEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private HttpListener listener;
        private FWManager fwManager;
        private long currentOperation;

        public Logger Logger
        {
            get
            {
                return Logger.Instance;
            }
        }

        public AgentConfig Config
        {
            get
            {
                return AgentConfig.Instance;
            }
        }

        // Set when a request is queued; a worker resets it when it finds the queue empty.
        public ManualResetEvent ReadyEvent
        {
            get
            {
                return readyEvent;
            }
        }

        public ManualResetEvent StopEvent
        {
            get
            {
                return stopEvent;
            }
        }

        // The id of the next operation: it grows by one at each read.
        public ulong CurrentOperation
        {
            get
            {
                return (ulong)Interlocked.Increment(ref currentOperation);
            }
        }

        public void Start()
        {
            Logger.Write("Starting agent {0} on port {1}", Config.Version, Config.Port);

            fwManager = new FWManager(Config);
            fwManager.OpenPort();

            for (int i = 0; i < Config.ThreadCount; i++)
            {
                workers.Add(new WorkerThread(i, contextQueue, this));
            }

            listener = new HttpListener();
            listener.Prefixes.Add(String.Format("http://+:{0}/", Config.Port));
            listener.Start();

            foreach (WorkerThread worker in workers)
            {
                worker.Start();
            }

            new Thread(Listen).Start();
        }

        public void Stop()
        {
            Logger.Write("Stopping agent");
            stopEvent.Set();
            listener.Stop();

            foreach (WorkerThread worker in workers)
            {
                worker.Stop();
            }

            fwManager.ClosePort(Config.Port);
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    lock (contextQueue)
                    {
                        contextQueue.Enqueue(context);
                        readyEvent.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("Listener stopped: {0}", ex.Message);
            }
        }
    }
}
