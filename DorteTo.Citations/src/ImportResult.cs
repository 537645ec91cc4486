namespace DorteTo.Word.Companion;

/// <summary>
/// What the engine read from a reference file: the usable CSL-JSON records, each with a unique
/// valid id, and one warning for each entry left out.
/// </summary>
public sealed class ImportResult
{
    public List<Dictionary<string, object?>> Records { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
