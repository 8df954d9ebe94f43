/*
 * Hands out increasing integer ids, starting at 1, from one process-wide counter guarded by a
 * lock.
 */
namespace Norrinix.Client.Server
{
    abstract class TridAllocator
    {
        protected TridAllocator() { }

        private static readonly object _lock = new object();
        private static int _trid = 1;

        public static int Allocate()
        {
            lock (_lock)
            {
                return _trid++;
            }
        }
    }
}
