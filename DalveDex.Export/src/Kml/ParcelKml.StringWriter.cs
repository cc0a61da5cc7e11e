using System.Globalization;
using System.Text;

namespace DalveDex.Export.Kml;

public static partial class ParcelKml
{
    private sealed partial class StringWriterWithEncoding
    {
        /// <summary>Writes into <paramref name="builder"/> and reports <paramref name="encoding"/>.</summary>
        public StringWriterWithEncoding(StringBuilder builder, Encoding encoding)
            : base(builder, CultureInfo.InvariantCulture) => Encoding = encoding;
    }
}
