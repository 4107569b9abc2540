namespace TesterCore.Example
{
    using System;
    using System.Threading;

    /// <summary>
    /// Runs each word given on the command line as a task on a pool of three workers
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var pool = new WorkerThreadPool<string>(3, word => Console.WriteLine(word + " handled by " + Thread.CurrentThread.Name)))
            {
                foreach (string word in args)
                    pool.EnqueueTask(word);

                // wait for every word before Dispose sends the workers home
                pool.waitAll();
            }
        }
    }
}
