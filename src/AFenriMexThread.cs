/*
 * Provides a base for a background worker that runs ThreadInit once, then repeats ThreadLoopAction
 * with a pause between passes, then runs ThreadUninit. It reports text to subscribers through
 * NewStatusMessage. Stop sets a volatile flag that the loop checks before each action and between
 * 100 ms sleeps, so a stop is noticed within about 100 ms. ThreadVoid clears _running only after
 * cleanup.
 */
using System;
using System.Threading;

namespace TorriTra
{
    public class GenericEventArgs<T> : EventArgs
    {
        public T Value { get; set; }

        public GenericEventArgs(T value)
        {
            Value = value;
        }
    }

    public abstract partial class AFenriMexThread
    {
        private Thread _thread;
        protected volatile bool _stop;
        protected volatile bool _running;
        protected int IntervalMS { get; set; }

        public AFenriMexThread()
            : this(1000)
        {
        }

        public AFenriMexThread(int intervalMS)
        {
            IntervalMS = intervalMS;
        }

        public bool Running { get { return _running; } }

        public void Stop(bool waitForExit)
        {
            _stop = true;
            // With waitForExit this polls every 100 ms until the worker clears _running. If
            // _running is already false, it returns at once.
            while (waitForExit && _running)
            {
                Thread.Sleep(100);
            }
        }

        protected virtual void ThreadVoid()
        {
            ThreadInit();

            // The pause is cut into 100 ms slices so a stop is seen quickly. Integer division
            // drops the remainder: 3000 gives 30 slices, 250 gives 2 (200 ms), and anything under
            // 100 gives no pause at all.
            int repeats = IntervalMS / 100;

            while (!_stop)
            {
                ThreadLoopAction();
                for (int i = 0; i < repeats; i++)
                {
                    if (_stop)
                        break;
                    Thread.Sleep(100);
                }
            }
            ThreadUninit();
            // This is cleared last, so a Stop(true) caller returns only after ThreadUninit has
            // finished.
            _running = false;
        }

        protected virtual void ThreadInit()
        {
        }

        protected abstract void ThreadLoopAction();

        protected virtual void ThreadUninit()
        {
        }

        public event EventHandler<GenericEventArgs<string>> NewStatusMessage;

        protected void SendStatus(string msg)
        {
            // The null check makes SendStatus a no-op when nobody has subscribed.
            if (NewStatusMessage != null)
            {
                NewStatusMessage(this, new GenericEventArgs<string>(msg));
            }
        }
    }
}
