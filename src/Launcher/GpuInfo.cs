using System.Management;

namespace PelnoVio.Launcher
{
    // Сведения о видеокарте: название, драйвер, видеопамять, производитель.
    public class GpuInfo
    {
        public string Name = "";
        public string Driver = "";
        public long VramMb;
        public string Vendor = "";
        /// <summary>
        /// Set when the adapter is a software renderer rather than real hardware.
        /// </summary>
        public bool Software;
    }
}
