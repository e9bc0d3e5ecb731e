/*
 * Names flag positions: Download is index 0, Upload index 1.
 */
namespace MelviRix.iPQAnalyzer.AppManager
{
    public enum AuthorityFlags
    {
        Download,
        Upload
    }
}
