using System.Text.Json;

namespace DorteTo.Word.Companion;

/// <summary>
/// One Crossref work (the message of /works/{doi}, or an item of /works?query.bibliographic=) as a
/// CSL-JSON record for the engine to normalise.
/// </summary>
internal static class CrossrefRecord
{
    /// <summary>
    /// Null for a work without a title. Crossref's title and container-title are arrays, of which
    /// the first element is taken; an author with only a name (an organisation) becomes a literal.
    /// The id is the lower-cased DOI; the engine rewrites it to its id rule on import.
    /// </summary>
    public static Dictionary<string,object?>? FromJson(JsonElement work)
    {
        var title=First(work,"title");
        if(title.Length==0)return null;
        var record=new Dictionary<string,object?>{["type"]=Type(Text(work,"type")),["title"]=title};
        var doi=Text(work,"DOI");
        if(doi.Length>0)record["id"]=doi.ToLowerInvariant();
        Add("container-title",First(work,"container-title"));
        foreach(var key in new[]{"volume","issue","page","publisher","DOI","URL"})Add(key,Text(work,key));
        if(work.TryGetProperty("author",out var authors)&&authors.ValueKind==JsonValueKind.Array)
        {
            var names=new List<Dictionary<string,string>>();
            foreach(var author in authors.EnumerateArray())
            {
                var name=new Dictionary<string,string>();
                foreach(var (from,to) in new[]{("given","given"),("family","family"),("name","literal")})if(Text(author,from) is {Length:>0} part)name[to]=part;
                if(name.Count>0)names.Add(name);
            }
            if(names.Count>0)record["author"]=names;
        }
        // Crossref writes an unknown date as [[null]]; only leading whole numbers are kept.
        if(work.TryGetProperty("issued",out var issued)&&issued.ValueKind==JsonValueKind.Object&&issued.TryGetProperty("date-parts",out var parts)&&parts.ValueKind==JsonValueKind.Array&&parts.GetArrayLength()>0&&parts[0].ValueKind==JsonValueKind.Array)
        {
            var date=parts[0].EnumerateArray().TakeWhile(part=>part.ValueKind==JsonValueKind.Number).Select(part=>part.GetInt32()).ToList();
            if(date.Count>0)record["issued"]=new Dictionary<string,object>{["date-parts"]=new[]{date}};
        }
        return record;
        void Add(string key,string value){if(value.Length>0)record[key]=value;}
    }

    /// <summary>
    /// Crossref's work types as CSL types; a type with no CSL counterpart becomes "document".
    /// </summary>
    private static string Type(string type)=>type switch
    {
        "journal-article"=>"article-journal",
        "book" or "monograph" or "edited-book" or "reference-book"=>"book",
        "book-chapter" or "book-section" or "book-part"=>"chapter",
        "proceedings-article"=>"paper-conference",
        "dissertation"=>"thesis",
        "report" or "dataset" or "standard"=>type,
        "posted-content"=>"article",
        "reference-entry"=>"entry",
        _=>"document"
    };

    private static string Text(JsonElement value,string key)=>value.TryGetProperty(key,out var text)&&text.ValueKind==JsonValueKind.String?text.GetString()!.Trim():"";

    private static string First(JsonElement value,string key)=>value.TryGetProperty(key,out var list)&&list.ValueKind==JsonValueKind.Array&&list.GetArrayLength()>0&&list[0].ValueKind==JsonValueKind.String?list[0].GetString()!.Trim():"";
}
