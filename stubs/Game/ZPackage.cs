// Stand-in for the game's ZPackage: a byte buffer written and read in order (little-endian, strings
// and byte arrays length-prefixed), the payload of every network message.
using System.IO;
using System.Text;

/// <summary>A growable buffer of values, read back in the order they were written.</summary>
public class ZPackage
{
    private MemoryStream _stream = new MemoryStream();
    private BinaryWriter _writer;
    private BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream, Encoding.UTF8, true);
        _reader = new BinaryReader(_stream, Encoding.UTF8, true);
    }

    /// <summary>A package over a copy of the given bytes, positioned at their start.</summary>
    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public void Write(int data) => _writer.Write(data);
    public void Write(long data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        _writer.Write(array.Length);
        _writer.Write(array);
    }

    /// <summary>Writes the other package's whole content as a byte array.</summary>
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();

    public byte[] ReadByteArray()
    {
        int n = _reader.ReadInt32();
        if (n < 0 || n > _stream.Length - _stream.Position) throw new EndOfStreamException("Invalid byte array length");
        return _reader.ReadBytes(n);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    /// <summary>The whole content, whatever the read position.</summary>
    public byte[] GetArray()
    {
        _writer.Flush();
        return _stream.ToArray();
    }

    public void SetPos(int pos) => _stream.Position = pos;
}
