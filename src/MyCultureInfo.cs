using System.Globalization;

namespace ELLocalization
{
    /// <summary>
    /// A culture as the program lists it: a setup language or the language of its own texts.
    /// </summary>
    public class MyCultureInfo : CultureInfo
    {
        public MyCultureInfo(string name) : base(name)
        {
        }
    }
}
