// Stand-in for netDxf (not served by the package registry): single-line TEXT and paragraph MTEXT.
using System.Text;
using netDxf.Tables;

namespace netDxf.Entities;

public enum TextAlignment
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
    BaselineLeft,
    BaselineCenter,
    BaselineRight,
    Aligned,
    Middle,
    Fit,
}

/// <summary>One line of text; <see cref="Position"/> is the point the alignment refers to.</summary>
public sealed class Text : EntityObject
{
    public Text(string value, Vector2 position, double height) : this(value, new Vector3(position), height) { }

    internal Text(string value, Vector3 position, double height) : base("TEXT")
    {
        Value = value ?? string.Empty;
        Position = position;
        Height = height;
    }

    public string Value { get; set; }
    public Vector3 Position { get; set; }
    public double Height { get; set; }

    /// <summary>Degrees counter-clockwise.</summary>
    public double Rotation { get; set; }

    public TextAlignment Alignment { get; set; } = TextAlignment.BaselineLeft;
    public TextStyle Style { get; set; } = TextStyle.Default;
    internal double WidthFactor { get; set; } = 1;

    internal override EntityObject Transformed(Placement p) => WithCommon(new Text(Value, p.Apply(Position), Height * p.Scale)
    {
        Rotation = p.Angle(Rotation),
        Alignment = Alignment,
        Style = Style,
        WidthFactor = WidthFactor,
    });
}

/// <summary>Paragraph text whose value carries MTEXT formatting codes.</summary>
public sealed class MText : EntityObject
{
    internal MText(string value, Vector3 position, double height) : base("MTEXT")
    {
        Value = value ?? string.Empty;
        Position = position;
        Height = height;
    }

    public string Value { get; set; }
    public Vector3 Position { get; set; }
    public double Height { get; set; }

    /// <summary>Degrees counter-clockwise.</summary>
    public double Rotation { get; set; }

    internal double RectangleWidth { get; set; }
    internal short AttachmentPoint { get; set; } = 1;
    internal TextStyle Style { get; set; } = TextStyle.Default;

    /// <summary>
    /// The text without its formatting: \P becomes a line break, \~ a space; codes such as \H2.5;,
    /// \fArial|b1; or \C1; and the toggles \L \O \K go; braces go unless escaped; a stack \S1^2; reads 1/2.
    /// </summary>
    public string PlainText()
    {
        var plain = new StringBuilder(Value.Length);
        for (int i = 0; i < Value.Length; i++)
        {
            char c = Value[i];
            if (c is '{' or '}')
                continue;
            if (c != '\\' || i + 1 >= Value.Length)
            {
                plain.Append(c);
                continue;
            }

            char code = Value[++i];
            switch (code)
            {
                case 'P':
                    plain.Append('\n');
                    break;
                case '~':
                    plain.Append(' ');
                    break;
                case '\\' or '{' or '}':
                    plain.Append(code);
                    break;
                case 'L' or 'l' or 'O' or 'o' or 'K' or 'k':
                    break;
                case 'S':
                    int end = Value.IndexOf(';', i);
                    string stack = end < 0 ? Value[(i + 1)..] : Value[(i + 1)..end];
                    plain.Append(stack.Replace('^', '/').Replace('#', '/'));
                    i = end < 0 ? Value.Length : end;
                    break;
                case 'U' when i + 1 < Value.Length && Value[i + 1] == '+':
                    // A unicode escape stays as written.
                    plain.Append('\\').Append(code);
                    break;
                default:
                    // A code with an argument runs to its semicolon.
                    int stop = Value.IndexOf(';', i);
                    i = stop < 0 ? Value.Length : stop;
                    break;
            }
        }

        return plain.ToString();
    }

    internal override EntityObject Transformed(Placement p) => WithCommon(new MText(Value, p.Apply(Position), Height * p.Scale)
    {
        Rotation = p.Angle(Rotation),
        RectangleWidth = RectangleWidth * p.Scale,
        AttachmentPoint = AttachmentPoint,
        Style = Style,
    });
}
