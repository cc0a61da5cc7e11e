// Stand-in for netDxf (not served by the package registry): raised for a DXF version code it does not know.
namespace netDxf.IO;

public sealed class DxfVersionNotSupportedException(string message) : NotSupportedException(message);
