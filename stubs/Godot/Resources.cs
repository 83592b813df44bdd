// Stands in for the Godot engine's C# API (GodotSharp 4.4): themes, style boxes, fonts, textures, materials, loading and GD.
namespace Godot;

/// <summary>Theme items stored by (type, name); variations resolve to their base types.</summary>
public partial class Theme : Resource
{
    private readonly Dictionary<(string Type, string Name), Color> _colors = new();
    private readonly Dictionary<(string Type, string Name), int> _constants = new();
    private readonly Dictionary<(string Type, string Name), Font> _fonts = new();
    private readonly Dictionary<(string Type, string Name), int> _fontSizes = new();
    private readonly Dictionary<(string Type, string Name), StyleBox> _styleboxes = new();
    private readonly Dictionary<string, string> _variations = new();

    public Font DefaultFont { get; set; }
    public int DefaultFontSize { get; set; } = -1;

    public void SetColor(StringName name, StringName themeType, Color color) => _colors[(themeType, name)] = color;
    public void SetConstant(StringName name, StringName themeType, int constant) => _constants[(themeType, name)] = constant;
    public void SetFont(StringName name, StringName themeType, Font font) => _fonts[(themeType, name)] = font;
    public void SetFontSize(StringName name, StringName themeType, int fontSize) => _fontSizes[(themeType, name)] = fontSize;
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _styleboxes[(themeType, name)] = texture;
    public void SetTypeVariation(StringName themeType, StringName baseType) => _variations[themeType] = baseType;

    internal int? Constant(string type, string name) => _constants.TryGetValue((type, name), out var value) ? value : null;
    internal int? FontSize(string type, string name) => _fontSizes.TryGetValue((type, name), out var value) ? value : null;
    internal StyleBox Stylebox(string type, string name) => _styleboxes.GetValueOrDefault((type, name));

    /// <summary>Each type followed by the base types of its variation.</summary>
    internal IEnumerable<string> WithBases(IEnumerable<string> types)
    {
        foreach (var type in types)
            for (var at = type; at is not null; at = _variations.GetValueOrDefault(at))
                yield return at;
    }
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
}

public partial class StyleBoxEmpty : StyleBox { }

public partial class StyleBoxFlat : StyleBox
{
    internal int CornerRadius;
    internal float ExpandMargin;

    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public bool DrawCenter { get; set; } = true;
    public bool AntiAliasing { get; set; } = true;
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
    public int ShadowSize { get; set; }

    public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;
    public void SetCornerRadiusAll(int radius) => CornerRadius = radius;
    public void SetExpandMarginAll(float size) => ExpandMargin = size;
}

/// <summary>A font without glyphs: text is measured at a fixed advance (a full em for CJK, 0.55 em otherwise).</summary>
public partial class Font : Resource
{
    public Collections.Array<Font> Fallbacks { get; set; } = new();

    /// <summary>
    /// Alignment, width, justification, direction and orientation are ignored in this stub and no
    /// glyphs are shaped, unlike the engine; the size comes from Measure alone, so "ab" at size 16
    /// gives 2 × 0.55 × 16 = 17.6 wide and 16 × 1.2 = 19.2 high.
    /// </summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) =>
        Measure(text, fontSize);

    internal static Vector2 Measure(string text, int fontSize) =>
        new(text.Sum(c => c >= '\u2E80' ? 1f : 0.55f) * fontSize, fontSize * 1.2f);
}

public partial class FontFile : Font { }

public partial class FontVariation : Font
{
    public Font BaseFont { get; set; }
    public Collections.Dictionary VariationOpentype { get; set; } = new();
}

public partial class SystemFont : Font
{
    public string[] FontNames { get; set; } = [];
    public int FontWeight { get; set; } = 400;
    public bool FontItalic { get; set; }
    public bool AllowSystemFallback { get; set; } = true;
    public bool GenerateMipmaps { get; set; }
    public TextServer.SubpixelPositioning SubpixelPositioning { get; set; } = TextServer.SubpixelPositioning.Auto;
}

public partial class Texture : Resource { }

public partial class Texture2D : Texture
{
    /// <summary>
    /// This gives null in this stub for any texture that does not override MakeImage, such as
    /// GradientTexture2D, whereas the engine's textures return their pixels.
    /// </summary>
    public Image GetImage() => MakeImage();

    internal virtual Image MakeImage() => null;
}

public partial class Gradient : Resource
{
    private readonly List<(float Offset, Color Color)> _points = [(0, new Color(0, 0, 0)), (1, new Color(1, 1, 1))];

    public void AddPoint(float offset, Color color)
    {
        _points.Add((offset, color));
        _points.Sort((a, b) => a.Offset.CompareTo(b.Offset));
    }

    public void SetColor(int point, Color color)
    {
        // An index out of range is silently ignored here; the engine reports an error.
        if (point >= 0 && point < _points.Count) _points[point] = (_points[point].Offset, color);
    }
}

public partial class GradientTexture2D : Texture2D
{
    public Gradient Gradient { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new(1, 0);
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
}

public partial class Material : Resource { }

public partial class Shader : Resource
{
    public string Code { get; set; } = "";
}

public partial class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _parameters = new();

    public Shader Shader { get; set; }

    public void SetShaderParameter(StringName param, Variant value) => _parameters[param] = value;
}

public partial class FileAccess : RefCounted { }

/// <summary>Loads images (PNG), fonts and shaders from res:// paths; a missing file is an error and loads as null.</summary>
public static class ResourceLoader
{
    public enum CacheMode : long { Ignore = 0, Reuse = 1, Replace = 2 }

    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));

    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
        Load(path, typeHint ?? "", cacheMode) as T;

    public static Resource Load(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse)
    {
        var file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file))
        {
            GD.PushError($"Resource file not found: {path} (expected type: {typeHint})");
            return null;
        }
        // The cache mode is ignored, so each call builds a new resource, where the engine's Reuse
        // returns the cached one for the path; a font is an empty FontFile that never reads the
        // file's data.
        Resource resource = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".png" => Image.LoadFromFile(file) is { } image ? ImageTexture.CreateFromImage(image) : null,
            ".ttf" or ".otf" or ".woff" or ".woff2" => new FontFile(),
            ".gdshader" => new Shader { Code = File.ReadAllText(file) },
            _ => null,
        };
        if (resource is null) GD.PushError($"No loader found for resource: {path} (expected type: {typeHint})");
        else resource.ResourcePath = path;
        return resource;
    }
}

public static partial class GD
{
    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);

    public static void Print(string what) => Console.WriteLine(what);
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static void PushError(string message) => Console.Error.WriteLine($"ERROR: {message}");
    public static void PushWarning(string message) => Console.Error.WriteLine($"WARNING: {message}");
}
