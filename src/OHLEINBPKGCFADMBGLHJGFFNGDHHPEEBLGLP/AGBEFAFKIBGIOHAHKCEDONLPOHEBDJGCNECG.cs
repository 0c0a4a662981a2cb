// Stand-in for the string table that the code hides from a reader: it decodes nothing and returns
// each key's number as text, so the calls that look strings up compile and run.
using System.Globalization;

namespace OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP
{
    internal static class AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG
    {
        internal static string FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(int key)
        {
            return key.ToString(CultureInfo.InvariantCulture);
        }
    }
}
