// Stand-in for the USB licence key's proxy MelviRix.LibPQAnalyzerProxy, a device that cannot be had here.
// It always answers that no key is plugged in (non-zero) and leaves productInfo as it is.
namespace MelviRix.LibPQAnalyzerProxy
{
    public class PQAnalyzerProxy
    {
        public static int call_ele(byte[] productInfo, int len)
        {
            return -1;
        }
    }
}
