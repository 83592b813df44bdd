// Stands in for the Godot engine's C# API (GodotSharp 4.4): images (blank pixels) and the viewport's picture as text.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Godot;

/// <summary>
/// An image of a size, with no pixels to speak of (the renderer draws nothing). An image taken from a
/// viewport also holds the text on screen, which <see cref="SavePng"/> writes beside the picture.
/// </summary>
public partial class Image : Resource
{
    private int _width;
    private int _height;
    internal string ScreenText;

    internal Image(int width, int height) => (_width, _height) = (width, height);

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public bool IsEmpty() => _width == 0 || _height == 0;
    public Error GenerateMipmaps(bool renormalize = false) => IsEmpty() ? Error.Failed : Error.Ok;

    /// <summary>Reads a PNG's size from its header; a missing or non-PNG file is an error (null).</summary>
    public static Image LoadFromFile(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file))
        {
            GD.PushError($"Error opening file '{path}'.");
            return null;
        }
        var head = new byte[24];
        using (var stream = File.OpenRead(file)) stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        if (!head.AsSpan(0, 8).SequenceEqual(PngSignature))
        {
            GD.PushError($"Error loading image: {path} (only PNG is read here).");
            return null;
        }
        return new Image(BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)));
    }

    /// <summary>A black RGB PNG at the image's size; a viewport's image also writes "&lt;path&gt;.txt".</summary>
    public Error SavePng(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        try
        {
            using (var png = File.Create(file))
            {
                png.Write(PngSignature);
                var header = new byte[13];
                BinaryPrimitives.WriteInt32BigEndian(header, _width);
                BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), _height);
                header[8] = 8; // bit depth; colour type 2 (RGB) follows, then compression, filter, interlace 0
                header[9] = 2;
                Chunk(png, "IHDR", header);
                var pixels = new MemoryStream();
                using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
                {
                    var row = new byte[1 + _width * 3]; // filter byte 0, then black pixels
                    for (var y = 0; y < _height; y++) zlib.Write(row);
                }
                Chunk(png, "IDAT", pixels.ToArray());
                Chunk(png, "IEND", []);
            }
            if (ScreenText is not null) File.WriteAllText(file + ".txt", ScreenText);
            return Error.Ok;
        }
        catch (IOException) { return Error.FileCantWrite; }
        catch (UnauthorizedAccessException) { return Error.FileCantWrite; }
    }

    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(typed));
        png.Write(length);
        png.Write(typed);
        png.Write(crc);
    }

    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}

public partial class ImageTexture : Texture2D
{
    private Image _image;

    public static ImageTexture CreateFromImage(Image image) => new() { _image = image };

    internal override Image MakeImage() => _image;
}

/// <summary>What the viewport shows: a blank image at the window's size, with the visible text in tree order.</summary>
public partial class ViewportTexture : Texture2D
{
    private readonly Viewport _viewport;

    internal ViewportTexture(Viewport viewport) => _viewport = viewport;

    internal override Image MakeImage()
    {
        var size = (_viewport as Window)?.Size ?? default;
        return new Image(size.X, size.Y) { ScreenText = ScreenText() };
    }

    /// <summary>Each visible Label, RichTextLabel, Button, LineEdit and TextEdit with text, indented two spaces per level.</summary>
    private string ScreenText()
    {
        var text = new StringBuilder();
        foreach (var node in _viewport.Walk())
        {
            var shown = node switch
            {
                Label label => label.Text,
                RichTextLabel rich => rich.Text,
                Button button => button.Text,
                LineEdit line => line.Text,
                TextEdit edit => edit.Text,
                _ => null,
            };
            if (string.IsNullOrEmpty(shown) || !((CanvasItem)node).IsVisibleInTree()) continue;
            var indent = new string(' ', 2 * (node.Depth - _viewport.Depth - 1));
            foreach (var line in shown.Split('\n')) text.Append(indent).Append(line).Append('\n');
        }
        return text.ToString();
    }
}
