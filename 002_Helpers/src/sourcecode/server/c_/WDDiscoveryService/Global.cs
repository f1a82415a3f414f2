/*
 * Holds one shared instance whose code page starts as the system default and can be reassigned.
 */
using System.Text;

namespace WDDiscoveryService
{
    public class Global
    {
        public static Global Instance { get; } = new Global();

        public int CodePage { get; set; } = Encoding.Default.CodePage;
    }
}
