/*
 * Keeps an in-memory reference list built from the app's saved JSON library and a second desktop
 * library, adds imported and edited references without duplicate ids or DOIs, and writes changes
 * back to disk. Incoming data passes through the engine's ImportAsync first, so it is normalized
 * before it is stored. Changed records are queued in pending, and SaveAsync merges them into the
 * file on disk. Online search returns normalized Crossref candidates without adding them to the
 * list. Calling LoadAsync again discards queued entries that have not been saved.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
namespace DorteTo.Word.Companion;
internal sealed class LibraryService:IDisposable
{
 private readonly EngineClient engine; private readonly HttpClient http=new(){Timeout=TimeSpan.FromSeconds(20)}; private static readonly string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorteTo","Word");private static readonly string libraryFile=Path.Combine(folder,"references.json");
 /// <summary>
 /// pending maps a record id to data not yet written to disk, so a second change to the same record
 /// replaces the first queued one.
 /// </summary>
 private readonly List<ReferenceRecord> records=new();private readonly Dictionary<string,Dictionary<string,object?>> pending=new();
 public LibraryService(EngineClient engine)=>this.engine=engine;
 public async Task<IReadOnlyList<ReferenceRecord>> LoadAsync(){
  records.Clear();pending.Clear();
  // Records from the app's own file skip the duplicate check and are not queued, since they are
  // already saved.
  if(File.Exists(libraryFile)){var imported=await engine.ImportAsync(await File.ReadAllTextAsync(libraryFile),".json");records.AddRange(imported.Records.Select(data=>new ReferenceRecord{Data=data}));}
  var desktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Dorteto","library-v1.json");
  // Desktop records go through AddDistinct, so new ones are queued and are copied into
  // references.json on the next save.
  if(File.Exists(desktop)){var imported=await engine.ImportAsync(await File.ReadAllTextAsync(desktop),".json");AddDistinct(imported.Records,"Desktop library");}
  return records;}
 /// <summary>
 /// The size check runs before the file is read, and the lowercased extension tells the engine the
 /// format; new records are saved at once.
 /// </summary>
 public async Task<ImportResult> ImportAsync(string path){var info=new FileInfo(path);if(info.Length>20_000_000)throw new InvalidOperationException("Choose a reference file smaller than 20 MB.");var imported=await engine.ImportAsync(await File.ReadAllTextAsync(path),Path.GetExtension(path).ToLowerInvariant());AddDistinct(imported.Records,"Imported");await SaveAsync();return imported;}
 /// <summary>
 /// A record is skipped if its id exists or its non-empty DOI matches one already present, ignoring
 /// case. Both sets grow during the loop, so repeats within one batch are dropped too: with DOIs
 /// "10.1/A" then "10.1/a", only the first is kept.
 /// </summary>
 private void AddDistinct(IEnumerable<Dictionary<string,object?>> incoming,string origin){var keys=new HashSet<string>(records.Select(record=>record.Id));var dois=new HashSet<string>(records.Select(record=>record.Value("DOI").ToLowerInvariant()).Where(doi=>doi.Length>0));foreach(var data in incoming){var record=new ReferenceRecord{Data=data,Origin=origin};var doi=record.Value("DOI").ToLowerInvariant();if(!keys.Add(record.Id)||doi.Length>0&&!dois.Add(doi))continue;records.Add(record);pending[record.Id]=record.Data;}}
 /// <summary>
 /// The engine must return exactly one record, or its warnings are thrown. A matching id is
 /// replaced in place. A new record whose DOI matches an existing one takes that record's data and
 /// returns without saving.
 /// </summary>
 public async Task SaveReferenceAsync(ReferenceRecord record){var normalized=await engine.ImportAsync(System.Text.Json.JsonSerializer.Serialize(new[]{record.Data}),".json");if(normalized.Records.Count!=1)throw new InvalidOperationException(string.Join(" ",normalized.Warnings));record.Data=normalized.Records[0];var replacing=records.FindIndex(item=>item.Id==record.Id);if(replacing<0&&record.Value("DOI").Length>0){var duplicate=records.FirstOrDefault(item=>item.Value("DOI").Equals(record.Value("DOI"),StringComparison.OrdinalIgnoreCase));if(duplicate is not null){record.Data=duplicate.Data;return;}}if(replacing>=0)records[replacing]=record;else AddDistinct([record.Data],"Local library");pending[record.Id]=record.Data;await SaveAsync();}
 /// <summary>
 /// Holds library.lock with FileShare.None while the saved file is re-read, merged and replaced, so
 /// another writer can't interleave. Opening is retried every 100 ms; after the 30th failed retry
 /// the IOException propagates. Saved records are merged with pending ones by id, and pending wins,
 /// so edits elsewhere survive. Only the entries written leave pending, so one queued meanwhile waits
 /// for the next save. The new file goes to a unique temp file first and is then moved
 /// over references.json. The finally block releases the lock and deletes any temp file left
 /// behind.
 /// </summary>
 private async Task SaveAsync(){Directory.CreateDirectory(folder);var temporary=Path.Combine(folder,"references-"+Guid.NewGuid().ToString("N")+".tmp");FileStream? fileLock=null;try{for(int attempt=0;;attempt++){try{fileLock=new FileStream(Path.Combine(folder,"library.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);break;}catch(IOException) when(attempt<30){await Task.Delay(100);}}var merged=new Dictionary<string,Dictionary<string,object?>>();if(File.Exists(libraryFile)){var imported=await engine.ImportAsync(await File.ReadAllTextAsync(libraryFile),".json");foreach(var data in imported.Records)merged[data["id"]!.ToString()!]=data;}var written=pending.ToList();foreach(var item in written)merged[item.Key]=item.Value;await File.WriteAllTextAsync(temporary,System.Text.Json.JsonSerializer.Serialize(merged.Values,new JsonSerializerOptions{WriteIndented=true}));File.Move(temporary,libraryFile,overwrite:true);foreach(var item in written)if(pending.GetValueOrDefault(item.Key)==item.Value)pending.Remove(item.Key);}
 finally{fileLock?.Dispose();if(File.Exists(temporary))File.Delete(temporary);}}
 /// <summary>
 /// Returns the live list, so later loads and imports show through it.
 /// </summary>
 public IReadOnlyList<ReferenceRecord> All=>records;
 /// <summary>
 /// Only the HTTP client needs releasing; SaveAsync already closes its lock file.
 /// </summary>
 public void Dispose()=>http.Dispose();
 /// <summary>
 /// Queries under three characters return nothing without a request. If the normalized query starts
 /// with "10." and contains '/', it is fetched as one DOI, whose message is a single work;
 /// otherwise a bibliographic search returns up to 18 items. A non-success status throws, and items
 /// FromJson rejects are dropped.
 /// </summary>
 public async Task<IReadOnlyList<ReferenceRecord>> SearchOnlineAsync(string query,CancellationToken cancellationToken)
 {if(query.Length<3)return Array.Empty<ReferenceRecord>();var normalized=ReferenceTools.NormalizeDoi(query);var exactDoi=normalized.StartsWith("10.",StringComparison.Ordinal)&&normalized.Contains('/');var url=(Environment.GetEnvironmentVariable("DORTETO_CROSSREF_URL")??"https://api.crossref.org")+(exactDoi?"/works/"+Uri.EscapeDataString(normalized!):"/works?rows=18&query.bibliographic="+Uri.EscapeDataString(query));using var request=new HttpRequestMessage(HttpMethod.Get,url);request.Headers.UserAgent.ParseAdd("DorteToWord/0.2");using var response=await http.SendAsync(request,cancellationToken);response.EnsureSuccessStatusCode();using var json=await System.Text.Json.JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken),cancellationToken:cancellationToken);var message=json.RootElement.GetProperty("message");var items=exactDoi?new[]{message}:message.GetProperty("items").EnumerateArray().ToArray();var candidates=new List<Dictionary<string,object?>>();foreach(var item in items){var data=CrossrefRecord.FromJson(item);if(data is not null)candidates.Add(data);}return (await engine.ImportAsync(System.Text.Json.JsonSerializer.Serialize(candidates),".json")).Records.Select(data=>new ReferenceRecord{Data=data,Origin="Crossref"}).ToList();}
}
