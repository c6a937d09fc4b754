using System.Diagnostics;

namespace Qualevex.Utilities
{
    /// <summary>
    /// Measures the seconds since Start or the last Reset.
    /// </summary>
    public class Timer
    {
        private Stopwatch _stopwatch = new Stopwatch();

        public void Start()
        {
            _stopwatch.Start();
        }

        /// <summary>
        /// Starts counting again from zero; the timer keeps running.
        /// </summary>
        public void Reset()
        {
            _stopwatch.Restart();
        }

        public double Elapsed()
        {
            return _stopwatch.Elapsed.TotalSeconds;
        }
    }
}
