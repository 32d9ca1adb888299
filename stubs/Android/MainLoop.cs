// Stand-in for Android's main looper: one thread runs posted work, timers and async continuations.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Posted work always runs before any due timer here, whereas Android's message queue orders
    /// posted and delayed messages by their due time.
    /// </summary>
    internal sealed class MainLoop : SynchronizationContext
    {
        sealed class Timer
        {
            public long Due;
            public long Every;
            public Func<bool> Tick;
        }

        readonly object gate = new object();
        readonly Queue<Action> work = new Queue<Action>();
        readonly List<Timer> timers = new List<Timer>();
        public readonly Thread Thread = Thread.CurrentThread;
        public long LastWork = Now;

        public static long Now => Environment.TickCount64;

        public override void Post(SendOrPostCallback d, object state) { Post(() => d(state)); }

        public void Post(Action action)
        {
            lock (gate)
            {
                work.Enqueue(action);
                Monitor.Pulse(gate);
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() { return this; }

        public void StartTimer(TimeSpan interval, Func<bool> tick)
        {
            long every = Math.Max(1, (long)interval.TotalMilliseconds);
            lock (gate)
                timers.Add(new Timer { Due = Now + every, Every = every, Tick = tick });
        }

        /// <summary>Runs one piece of work on the loop: an exception is printed (the app crashes there) and the loop goes on.</summary>
        public void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e) when (!Phone.Killed)
            {
                Screen.Print("[crash] " + e.GetType().Name + ": " + e.Message);
            }
            LastWork = Now;
        }

        /// <summary>Runs posted work and due timers until stop() holds when nothing is due (or the app was killed).</summary>
        public void RunUntil(Func<bool> stop)
        {
            while (!Phone.Killed)
            {
                Action next = null;
                Timer timer = null;
                long wait = 20;
                lock (gate)
                {
                    if (work.Count > 0)
                        next = work.Dequeue();
                    else
                        foreach (var t in timers)
                            if (t.Due <= Now && (timer == null || t.Due < timer.Due))
                                timer = t;
                            else
                                wait = Math.Clamp(t.Due - Now, 1, wait);
                    if (timer != null)
                    {
                        timers.Remove(timer);
                        next = () =>
                        {
                            if (timer.Tick())
                                lock (gate)
                                {
                                    timer.Due = Now + timer.Every;
                                    timers.Add(timer);
                                }
                        };
                    }
                }
                if (next != null)
                {
                    Run(next);
                    continue;
                }
                if (stop())
                    return;
                lock (gate)
                    if (work.Count == 0)
                        Monitor.Wait(gate, (int)wait);
            }
        }
    }
}
