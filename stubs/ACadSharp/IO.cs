// Stand-in for ACadSharp's readers and writer (not served by the package registry). DXF is read by
// the netDxf stand-in's reader, whatever its version. DWG is a closed binary format that nothing here
// can write or read: this stand-in's "DWG" is the release marker (e.g. AC1027) on its own line
// followed by the drawing as DXF text; DwgReader reads those back and refuses real DWG files.
using System.Text;
using netDxf.IO;

namespace ACadSharp.IO;

public sealed class DxfReader(Stream stream) : IDisposable
{
    public CadDocument Read() => new(netDxf.IO.DxfReader.Read(stream));

    public void Dispose()
    {
    }
}

public sealed class DwgReader(Stream stream) : IDisposable
{
    /// <exception cref="NotSupportedException">The file is a DWG this stand-in did not write.</exception>
    public CadDocument Read()
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        byte[] bytes = buffer.ToArray();
        string marker = bytes.Length >= 8 ? Encoding.ASCII.GetString(bytes, 0, 6) : string.Empty;
        if (!marker.StartsWith("AC", StringComparison.Ordinal) || bytes[6] != '\r' || bytes[7] != '\n')
            throw new NotSupportedException("Only drawings written by this program's DWG stand-in can be read; save the drawing as DXF.");
        try
        {
            var document = new CadDocument(netDxf.IO.DxfReader.Read(new MemoryStream(bytes, 8, bytes.Length - 8)));
            document.Header.Version = Enum.TryParse<ACadVersion>(marker, out var version) ? version : ACadVersion.Unknown;
            return document;
        }
        catch (FormatException ex)
        {
            throw new NotSupportedException("Only drawings written by this program's DWG stand-in can be read; save the drawing as DXF.", ex);
        }
    }

    public void Dispose()
    {
    }
}

public sealed class DwgWriterConfiguration
{
    public bool CloseStream { get; set; } = true;
}

public static class DwgWriter
{
    public static void Write(Stream stream, CadDocument document, DwgWriterConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(configuration);
        var version = document.Header.Version is ACadVersion.Unknown ? ACadVersion.AC1027 : document.Header.Version;
        document.Header.Version = version;
        stream.Write(Encoding.ASCII.GetBytes(version + "\r\n"));
        DxfWriter.Write(document.Source, stream);
        stream.Flush();
        if (configuration.CloseStream)
            stream.Dispose();
    }
}
