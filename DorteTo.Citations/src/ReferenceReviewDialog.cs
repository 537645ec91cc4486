/*
 * Modal window where the user picks one reference and sees quick metadata warnings for it. From
 * there the user can look up its DOI online and tick which differing fields to take, or open the
 * full editor instead. Changing the selection discards any pending lookup, and a running lookup
 * locks the selection. Apply merges only the ticked differences into a new record, which is
 * returned through Result with DialogResult true. Closing the window cancels a running lookup.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorteTo.Word.Companion;

sealed class ReferenceReviewDialog : Window
{
    readonly ComboBox sources=new();
    readonly TextBlock issue=new();
    readonly TextBlock state=new();
    readonly TextBlock validation;
    readonly StackPanel changes=new();
    readonly Button lookup=new(){Content="Look up DOI"};
    readonly Button applyButton;
    readonly LibraryService library;
    readonly CancellationTokenSource cancellation=new();
    /// <summary>
    /// Lookup result whose normalized DOI equals the selected record's DOI; Apply refuses to run
    /// while it is null.
    /// </summary>
    ReferenceRecord? candidate;
    List<MetadataDifference>differences=[];
    /// <summary>
    /// True while a lookup runs; it blocks a second lookup, Edit and Apply.
    /// </summary>
    bool loading;
    public ReferenceRecord? Result{get;private set;}

    public ReferenceReviewDialog(IReadOnlyList<ReferenceRecord>records,LibraryService library,string selectedId="")
    {
        this.library=library;Title="Review references · DorteTo";
        // DialogLayout builds the shared frame, hands back the content panel and validation text,
        // and receives Apply as the action for the returned button.
        applyButton=DialogLayout.Create(this,"Review document references","Changes apply to all occurrences of this source in this document. Your library is not changed.",out var body,out validation,Apply,"Apply selected updates");
        Width=760;applyButton.IsEnabled=false;
        DialogLayout.Label(body,"Reference");
        // The handler is attached before the initial selection below, so SourceChanged fills the
        // warnings and state for the first record.
        sources.DisplayMemberPath="Title";sources.ItemsSource=records;sources.SelectionChanged+=(_,_)=>SourceChanged();body.Children.Add(sources);
        issue.Margin=new Thickness(0,10,0,10);issue.FontSize=12;body.Children.Add(issue);
        var actions=new WrapPanel();lookup.Click+=async(_,_)=>await LookupAsync();actions.Children.Add(lookup);
        var edit=new Button{Content="Edit metadata…",Margin=new Thickness(8,0,0,0)};edit.Click+=(_,_)=>Edit();actions.Children.Add(edit);body.Children.Add(actions);
        state.Margin=new Thickness(0,12,0,10);body.Children.Add(state);body.Children.Add(changes);
        sources.SelectedItem=records.FirstOrDefault(record=>record.Id==selectedId)??records.FirstOrDefault();
        // Cancelling on Closing stops an in-flight lookup; the token source is disposed only after
        // the window has closed.
        Closing+=(_,_)=>cancellation.Cancel();Closed+=(_,_)=>cancellation.Dispose();
    }

    void SourceChanged()
    {
        // Clears the previous record's lookup so Apply can never merge a candidate fetched for a
        // different source.
        candidate=null;differences=[];changes.Children.Clear();validation.Text="";applyButton.IsEnabled=false;
        if(sources.SelectedItem is not ReferenceRecord record)return;
        var warnings=ReferenceTools.Review([record]);
        issue.Text=warnings.Count==0?"No obvious metadata problems found. Anonymous, undated and DOI-free sources can be valid.":string.Join("\n",warnings.Select(item=>item.Message));
        state.Text="A DOI lookup retrieves public reference metadata only. Review each change before applying it.";
        // A record without a DOI cannot be looked up, so the button stays disabled.
        lookup.IsEnabled=record.Value("DOI").Length>0&&!loading;
    }

    async Task LookupAsync()
    {
        // The source list is disabled during the lookup so the selected record cannot change
        // underneath it.
        if(loading||sources.SelectedItem is not ReferenceRecord current)return;loading=true;lookup.IsEnabled=false;sources.IsEnabled=false;validation.Text="";applyButton.IsEnabled=false;
        // Once the dialog is closing, cancellation and errors are ignored and controls stay
        // disabled; otherwise a failure shows its message in the state line.
        try
        {
            var doi=ReferenceTools.NormalizeDoi(current.Value("DOI"));state.Text="Looking up DOI metadata…";
            var results=await library.SearchOnlineAsync(doi,cancellation.Token);if(cancellation.IsCancellationRequested)return;
            // The online search may return near matches; only a result whose normalized DOI equals
            // the current one, ignoring case, is accepted.
            candidate=results.FirstOrDefault(record=>ReferenceTools.NormalizeDoi(record.Value("DOI")).Equals(doi,StringComparison.OrdinalIgnoreCase));
            if(candidate==null){state.Text="No exact DOI match was found. Your source is unchanged.";return;}
            differences=ReferenceTools.Differences(current,candidate);changes.Children.Clear();
            foreach(var change in differences)
            {
                var row=new StackPanel{Margin=new Thickness(0,0,0,13)};
                var check=new CheckBox{Content=change.Label,IsChecked=change.Selected,FontWeight=FontWeights.SemiBold};
                // Each checkbox writes straight into its MetadataDifference, and Apply is enabled
                // whenever at least one difference is selected.
                check.Checked+=(_,_)=>{change.Selected=true;applyButton.IsEnabled=differences.Any(item=>item.Selected);};
                check.Unchecked+=(_,_)=>{change.Selected=false;applyButton.IsEnabled=differences.Any(item=>item.Selected);};row.Children.Add(check);
                var grid=new Grid{Margin=new Thickness(20,6,0,0)};grid.ColumnDefinitions.Add(new());grid.ColumnDefinitions.Add(new());
                var before=new TextBlock{Text="Current\n"+change.Before,FontSize=12,Margin=new Thickness(0,0,12,0)};
                var after=new TextBlock{Text="Available\n"+change.After,FontSize=12,Foreground=(Brush)FindResource("Blue")};Grid.SetColumn(after,1);
                grid.Children.Add(before);grid.Children.Add(after);row.Children.Add(grid);changes.Children.Add(row);
            }
            state.Text=differences.Count==0?"The available DOI metadata matches this source. Nothing was changed.":"Choose the fields to update. Only currently empty fields are preselected; existing values stay unchanged unless you select them.";
            applyButton.IsEnabled=differences.Any(item=>item.Selected);
        }
        catch(OperationCanceledException) when(cancellation.IsCancellationRequested){}
        catch(Exception caught){if(!cancellation.IsCancellationRequested)state.Text="Lookup could not complete. "+caught.Message;}
        finally{loading=false;if(!cancellation.IsCancellationRequested){sources.IsEnabled=true;lookup.IsEnabled=true;}}
    }

    void Edit()
    {
        if(loading||sources.SelectedItem is not ReferenceRecord record)return;
        var editor=new ReferenceEditor(record){Owner=this};
        // Only a confirmed edit that produced a record closes this dialog, passing the editor's
        // record through as Result.
        if(editor.ShowDialog()==true&&editor.Result!=null){Result=editor.Result;DialogResult=true;}
    }

    void Apply()
    {
        if(loading)return;
        // Apply needs a completed lookup and at least one ticked field; otherwise it only shows
        // guidance.
        if(candidate==null||sources.SelectedItem is not ReferenceRecord current||!differences.Any(change=>change.Selected)){validation.Text="Look up a DOI and select changes, or choose Edit metadata.";return;}
        // The merged record is tagged with Origin "This document" instead of the default
        // "Library".
        Result=new ReferenceRecord{Data=ReferenceTools.MergeSelected(current,candidate,differences),Origin="This document"};DialogResult=true;
    }
}
