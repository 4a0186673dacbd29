using System.Threading;

namespace TorriTra
{
    public abstract partial class AFenriMexThread
    {
        /// <summary>
        /// Runs ThreadVoid on a new thread. Running is already true when this returns, so a caller
        /// may poll it at once.
        /// </summary>
        public void Start()
        {
            _stop = false;
            _running = true;
            _thread = new Thread(ThreadVoid);
            _thread.Start();
        }
    }
}
