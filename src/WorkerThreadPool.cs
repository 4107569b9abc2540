namespace TesterCore
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;


    /// <summary>
    /// The main work pool, should instantiate each job and wait to complete
    /// </summary>
    /// <typeparam name="T">the job type</typeparam>
    public class WorkerThreadPool<T> : IDisposable where T : class
    {
        private List<Thread> threads;
        private Queue<T> taskObjects;
        private Action<T> action;
        private object locker = new object();
        bool[] threadBusy;

        /// <summary>
        /// Creates the threads and makes them ready for work, should be done only once
        /// </summary>
        /// <param name="maxThreads">number of jobs to execute concurrently</param>
        /// <param name="action">what the job should do when executed</param>
        public WorkerThreadPool(int maxThreads, Action<T> action, string threadName="Worker")
        {
            this.action = action;

            // initialize the queue and thread list
            taskObjects = new Queue<T>();
            threads = new List<Thread>();
            threadBusy = new bool[maxThreads];


            // create the threads
            for (int i = 0; i < maxThreads; i++)
            {
                // Workers are background threads, so they do not keep the process alive after the
                // main thread ends.
                Thread thread = new Thread(threadRun);
                thread.IsBackground = true;
                thread.Name = string.Format( threadName+" "+i);
                threads.Add(thread);
                thread.Start(i);
            }
        }


        /// <summary>
        /// the code that is run by all of the threads
        /// </summary>
        /// <param name="o">the id number of the thread</param>
        private void threadRun(Object o)
        {
            // The index matches a slot in threadBusy, so each worker only ever writes its own
            // flag.
            int threadID = (int)o;

            while (true)
            {
                T taskObject;

                // wait until a task is available and take it
                lock (locker)
                {
                    while (taskObjects.Count == 0)
                        Monitor.Wait(locker);

                    // Marked busy in the same lock that dequeues, so waitAll never sees an empty
                    // queue with the job not yet counted as busy; a worker that takes the
                    // end-of-work null stays idle and wakes waitAll as it exits.
                    taskObject = taskObjects.Dequeue();
                    threadBusy[threadID] = taskObject != null;
                    if (taskObject == null)
                        Monitor.PulseAll(locker);
                }

                // if empty, exit the thread
                if (taskObject == null)
                    return;

                // run the job
                action(taskObject);

                // show its done
                lock (locker)
                {
                    // Cleared only after the job finishes; PulseAll wakes waitAll as well as idle
                    // workers, since both wait on the same lock.
                    threadBusy[threadID] = false;
                    if (taskObjects.Count == 0)
                        Monitor.PulseAll(locker);
                }
            }
        }

        /// <summary>
        /// this will block the main thread until the queue for jobs is empty and executed
        /// </summary>
        public void waitAll()
        {
            lock (locker)
            {
                
                // Checked under the lock before waiting, so a pool that is already idle returns at
                // once without a pulse.
                bool anyThreadBusy = threadBusy.Any(b => b);
                // Loops because a pulse only means something changed; with 4 workers and 2 queued
                // jobs it keeps waiting until both are taken and all 4 flags are false.
                while (taskObjects.Count != 0 || anyThreadBusy)
                {
                    Monitor.Wait(locker);
                    anyThreadBusy = threadBusy.Any(b => b);
                    
                }
            }
        }

        /// <summary>
        /// enqueue a task after setting up an intance of the job
        /// </summary>
        /// <param name="task"></param>
        public void EnqueueTask(T task)
        {
            lock (locker)
            {
                taskObjects.Enqueue(task);
                // PulseAll rather than Pulse, because a single pulse could wake waitAll instead of
                // a worker and leave the job unrun.
                Monitor.PulseAll(locker);
            }
        }




        /// <summary>
        /// adds null objects to the queue so the threads will execute a null and exit wait gracefully
        /// </summary>
        public void Dispose()
        {
            lock (locker)
            {
                // Pending jobs are dropped so each worker reaches a null straight away; jobs
                // already running still finish.
                taskObjects.Clear();
                threads.ForEach(thread => taskObjects.Enqueue(null));
                Monitor.PulseAll(locker);
            }
        }

        /// <summary>
        /// adds null objects to the queue so the threads will execute a null and exit wait gracefully
        /// </summary>
        public void noMoreJobs()
        {
            lock (locker)
            {
                // One null per worker, queued after the pending jobs, so every job runs before
                // each worker takes a null and exits.
                threads.ForEach(thread => taskObjects.Enqueue(null));
                Monitor.PulseAll(locker);
            }
        }

        /// <summary>
        /// Abort them - no waiting for them to die from current queue
        /// </summary>
        public void Abort()
        {
            threads.ForEach(thread => thread.Abort());
        }

    }
}
