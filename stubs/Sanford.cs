// Stand-in for Sanford MIDI toolkit's MidiInternalClock: only the members MidiProcessor calls.
using System;
using System.Diagnostics;
using System.Threading;

namespace Sanford.Multimedia.Midi
{
    public class MidiInternalClock
    {
        private readonly object sync = new object();
        private volatile int tempo = 500000;
        private volatile object run;
        private Thread thread;

        // Microseconds per quarter note.
        public int Tempo
        {
            get { return tempo; }
            set { tempo = value; }
        }

        public int Ppqn { get { return 24; } }

        public event EventHandler Tick;

        public void Start()
        {
            lock (sync)
            {
                if (run != null)
                {
                    return;
                }
                object token = new object();
                run = token;
                thread = new Thread(() => Count(token));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        public void Stop()
        {
            Thread t;
            lock (sync)
            {
                run = null;
                t = thread;
                thread = null;
            }
            if (t != null && t != Thread.CurrentThread)
            {
                t.Join();
            }
        }

        // Ppqn ticks per Tempo microseconds; late ticks are caught up, a Tempo change applies to following ticks.
        private void Count(object token)
        {
            Stopwatch clock = Stopwatch.StartNew();
            double next = Math.Max(1, tempo) / (double)Ppqn;
            while (run == token)
            {
                double now = clock.Elapsed.TotalMilliseconds * 1000.0;
                while (now >= next && run == token)
                {
                    Tick?.Invoke(this, EventArgs.Empty);
                    next += Math.Max(1, tempo) / (double)Ppqn;
                }
                Thread.Sleep(1);
            }
        }
    }
}
