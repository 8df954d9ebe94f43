namespace Norrinix.Client.Server
{
    abstract class TridAllocator
    {
        protected TridAllocator() { }

        private static readonly object _stick = new object();
        private static int _trid = 1;

        public static int Allocate()
        {
            lock (_stick)
            {
                return _trid++;
            }
        }
    }
}
