namespace BrivoZo
{
    public static class MemoryMonitor
    {
        private const long MEMORY_PRESSURE_BYTES = 200L * 1024 * 1024;

        /// <summary>
        /// Collects garbage when the managed heap has grown past the limit.
        /// </summary>
        public static void CheckMemoryPressure()
        {
            if (GC.GetTotalMemory(false) > MEMORY_PRESSURE_BYTES)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}
