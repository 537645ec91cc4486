/*
 * Exposes a citation record, stored as a string-keyed dictionary, as display strings with
 * fallbacks: publisher for a missing container title, "No author" and "n.d.". It combines those
 * strings into a subtitle, a chip label and a lowercase search text.
 */
using System.Text.Json;

namespace DorteTo.Word.Companion;

public sealed class ReferenceRecord
{
    public string Id=>Value("id");
    public string Title=>Value("title");
    public string Venue{get{var container=Value("container-title");return container.Length>0?container:Value("publisher");}}

    public string AuthorLine
    {
        get
        {
            // Serializes Data to JSON on each read so nested author objects can be read as JSON
            // elements. An author with neither a literal nor a family name adds an empty entry, so
            // [{family:Smith},{literal:WHO}] gives "Smith; WHO".
            var root=JsonSerializer.SerializeToElement(Data);
            if(!root.TryGetProperty("author",out var authors)||authors.ValueKind!=JsonValueKind.Array)return "No author";
            return string.Join("; ",authors.EnumerateArray().Select(author=>author.TryGetProperty("literal",out var literal)?literal.GetString():author.TryGetProperty("family",out var family)?family.GetString():""));
        }
    }

    public string Year
    {
        get
        {
            var root=JsonSerializer.SerializeToElement(Data);
            // Takes the first number of the first date-parts entry, so issued
            // {date-parts:[[2021,3]]} gives "2021".
            if(root.TryGetProperty("issued",out var issued)&&issued.ValueKind==JsonValueKind.Object&&issued.TryGetProperty("date-parts",out var parts)&&parts.ValueKind==JsonValueKind.Array&&parts.GetArrayLength()!=0&&parts[0].ValueKind==JsonValueKind.Array&&parts[0].GetArrayLength()!=0)
                return parts[0][0].ToString();
            return "n.d.";
        }
    }

    public string Subtitle=>string.Join(" · ",new[]{AuthorLine,Year,Venue}.Where(value=>!string.IsNullOrWhiteSpace(value)));

    public string Value(string key)=>Data.TryGetValue(key,out var value)?value?.ToString()??"":"";

    public string SearchText=>string.Join(" ",Data.Select(pair=>pair.Value?.ToString())).Normalize().ToLowerInvariant();

    public string ChipLabel{get{var first=AuthorLine.Split(';')[0];return (first.Length>0?first:"Untitled")+" "+Year;}}

    public override string ToString()=>Title;

    public Dictionary<string,object?>Data{get;set;}=new();
    public string Origin{get;set;}="Library";
}
