// Stand-in for SoulsFormats, the FromSoftware file-format library, which cannot be had here.
// Own code with only the members that Gideon calls: it keeps the real data in a plain format of
// its own (not the game's) and reads back what it wrote. DCX_KRAK data goes through the game's
// Oodle library, which AssetUnpacker.GrabOodle loads beforehand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace SoulsFormats;

public static class DCX
{
    public enum Type
    {
        None,
        DCX_KRAK
    }

    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("DCX\0");

    // A compressed file is the magic, the type, the raw length, then Oodle's output; a file
    // without the magic is not compressed.
    internal static byte[] Compress(byte[] raw, Type type)
    {
        if (type == Type.None)
        {
            return raw;
        }

        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(Magic);
        writer.Write((int)type);
        writer.Write(raw.Length);
        writer.Write(Kraken(raw));
        return stream.ToArray();
    }

    internal static byte[] Decompress(byte[] data, out Type type)
    {
        if (data.Length < 12 || !data.Take(4).SequenceEqual(Magic))
        {
            type = Type.None;
            return data;
        }

        type = (Type)BitConverter.ToInt32(data, 4);
        return Unkraken(data.Skip(12).ToArray(), BitConverter.ToInt32(data, 8));
    }

    private const int KrakenCompressor = 8;
    private const int OptimalLevel = 4;

    [DllImport("oo2core_6_win64.dll")]
    private static extern long OodleLZ_Compress(int compressor, byte[] raw, long rawLength, byte[] compressed, int level);

    [DllImport("oo2core_6_win64.dll")]
    private static extern long OodleLZ_Decompress(byte[] compressed, long compressedLength, byte[] raw, long rawLength);

    // Mono binds an import when the method holding the call is first compiled, so the calls stay
    // in these methods, which first run after GrabOodle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static byte[] Kraken(byte[] raw)
    {
        var compressed = new byte[raw.Length + 274 * (raw.Length / 0x40000 + 2)];
        var length = OodleLZ_Compress(KrakenCompressor, raw, raw.Length, compressed, OptimalLevel);
        return compressed.Take((int)length).ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static byte[] Unkraken(byte[] compressed, int rawLength)
    {
        var raw = new byte[rawLength];
        if (OodleLZ_Decompress(compressed, compressed.Length, raw, rawLength) != rawLength)
        {
            throw new InvalidDataException("Oodle could not decompress the DCX data.");
        }

        return raw;
    }
}

/// <summary>
/// A file that may be DCX compressed; Write(path) keeps the compression it was read with.
/// </summary>
public abstract class SoulsFile
{
    public DCX.Type Compression { get; set; }

    protected abstract void Write(BinaryWriter writer);

    public byte[] Write(DCX.Type compression)
    {
        var stream = new MemoryStream();
        Write(new BinaryWriter(stream, Encoding.UTF8));
        return DCX.Compress(stream.ToArray(), compression);
    }

    public void Write(string path, DCX.Type compression)
    {
        File.WriteAllBytes(path, Write(compression));
    }

    public void Write(string path)
    {
        Write(path, Compression);
    }

    protected static BinaryReader Open(string path, string magic, out DCX.Type compression)
    {
        var reader = new BinaryReader(new MemoryStream(DCX.Decompress(File.ReadAllBytes(path), out compression)),
            Encoding.UTF8);
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != magic)
        {
            throw new InvalidDataException($"{path} is not a {magic.TrimEnd('\0')} file.");
        }

        return reader;
    }
}

/// <summary>
/// A texture container: "TPF\0", the count, then each texture's name, format, flags and bytes.
/// </summary>
public class TPF : SoulsFile
{
    public List<Texture> Textures { get; set; } = new();

    public class Texture
    {
        public string Name { get; set; }
        public byte Format { get; set; }
        public byte Flags1 { get; set; }
        public byte[] Bytes { get; set; }

        public Texture(string name, byte format, byte flags1, byte[] bytes)
        {
            Name = name;
            Format = format;
            Flags1 = flags1;
            Bytes = bytes;
        }
    }

    public static TPF Read(string path)
    {
        using var reader = Open(path, "TPF\0", out var compression);
        var tpf = new TPF { Compression = compression };
        for (int count = reader.ReadInt32(); count > 0; count--)
        {
            tpf.Textures.Add(new Texture(reader.ReadString(), reader.ReadByte(), reader.ReadByte(),
                reader.ReadBytes(reader.ReadInt32())));
        }

        return tpf;
    }

    protected override void Write(BinaryWriter writer)
    {
        writer.Write(Encoding.ASCII.GetBytes("TPF\0"));
        writer.Write(Textures.Count);
        foreach (var texture in Textures)
        {
            writer.Write(texture.Name);
            writer.Write(texture.Format);
            writer.Write(texture.Flags1);
            writer.Write(texture.Bytes.Length);
            writer.Write(texture.Bytes);
        }
    }
}

public static class Binder
{
    [Flags]
    public enum FileFlags : byte
    {
        Flag1 = 1
    }
}

public class BinderFile
{
    public Binder.FileFlags Flags { get; set; }
    public int ID { get; set; }
    public string Name { get; set; }
    public byte[] Bytes { get; set; }

    public BinderFile(Binder.FileFlags flags, int id, string name, byte[] bytes)
    {
        Flags = flags;
        ID = id;
        Name = name;
        Bytes = bytes;
    }

    // An entry's header: flags, ID, name and the length of its bytes.
    internal void WriteHeader(BinaryWriter writer)
    {
        writer.Write((byte)Flags);
        writer.Write(ID);
        writer.Write(Name);
        writer.Write(Bytes.Length);
    }

    internal static BinderFile ReadHeader(BinaryReader reader, out int length)
    {
        var file = new BinderFile((Binder.FileFlags)reader.ReadByte(), reader.ReadInt32(), reader.ReadString(), null);
        length = reader.ReadInt32();
        return file;
    }
}

/// <summary>
/// An archive in one file: "BND4", the count, then each entry's header and bytes.
/// </summary>
public class BND4 : SoulsFile
{
    public List<BinderFile> Files { get; set; } = new();

    public static BND4 Read(string path)
    {
        using var reader = Open(path, "BND4", out var compression);
        var bnd = new BND4 { Compression = compression };
        for (int count = reader.ReadInt32(); count > 0; count--)
        {
            var file = BinderFile.ReadHeader(reader, out var length);
            file.Bytes = reader.ReadBytes(length);
            bnd.Files.Add(file);
        }

        return bnd;
    }

    protected override void Write(BinaryWriter writer)
    {
        writer.Write(Encoding.ASCII.GetBytes("BND4"));
        writer.Write(Files.Count);
        foreach (var file in Files)
        {
            file.WriteHeader(writer);
            writer.Write(file.Bytes);
        }
    }
}

/// <summary>
/// An archive split in two: the header file holds "BHF4", the count and the entries' headers, the
/// data file "BDF4" and their bytes in the same order.
/// </summary>
public class BXF4
{
    public List<BinderFile> Files { get; set; } = new();

    public static BXF4 Read(string bhdPath, string bdtPath)
    {
        using var header = new BinaryReader(File.OpenRead(bhdPath), Encoding.UTF8);
        using var data = new BinaryReader(File.OpenRead(bdtPath), Encoding.UTF8);
        if (Encoding.ASCII.GetString(header.ReadBytes(4)) != "BHF4" || Encoding.ASCII.GetString(data.ReadBytes(4)) != "BDF4")
        {
            throw new InvalidDataException($"{bhdPath} and {bdtPath} are not a BXF4 pair.");
        }

        var bxf = new BXF4();
        for (int count = header.ReadInt32(); count > 0; count--)
        {
            var file = BinderFile.ReadHeader(header, out var length);
            file.Bytes = data.ReadBytes(length);
            bxf.Files.Add(file);
        }

        return bxf;
    }

    public void Write(string bhdPath, string bdtPath)
    {
        using var header = new BinaryWriter(File.Create(bhdPath), Encoding.UTF8);
        using var data = new BinaryWriter(File.Create(bdtPath), Encoding.UTF8);
        header.Write(Encoding.ASCII.GetBytes("BHF4"));
        header.Write(Files.Count);
        data.Write(Encoding.ASCII.GetBytes("BDF4"));
        foreach (var file in Files)
        {
            file.WriteHeader(header);
            data.Write(file.Bytes);
        }
    }
}
