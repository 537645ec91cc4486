/*
 * Pairs a citation item with a ReferenceRecord built over its Source data, labelled by the
 * record's chip label.
 */
namespace DorteTo.Word.Companion;

public sealed class SelectedReference
{
    public CitationItem Item{get;}
    public ReferenceRecord Reference{get;}
    public string Label=>Reference.ChipLabel;
    public override string ToString()=>Label;

    public SelectedReference(CitationItem item)
    {
        Item=item;Reference=new ReferenceRecord{Data=item.Source};
    }
}
