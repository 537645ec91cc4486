namespace DorteTo.Word.Companion;

/// <summary>
/// One citation style in the style list: a bundled style's name or a custom style's id, and the
/// title shown.
/// </summary>
public sealed class StyleChoice
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
}
