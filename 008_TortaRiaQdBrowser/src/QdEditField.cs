namespace TortaRia.QdBrowser
{
    /// <summary>
    /// The record field a QDD column stands for; QdEditFieldMap gives each header its field.
    /// </summary>
    public enum QdEditField
    {
        None,
        BoxNo,
        Location,
        Material,
        Number,
        Length,
        Height,
        Thickness,
        Quantity,
        Area,
        ProcessingNotes,
    }

    /// <summary>What a manual-row change does to the rows stored on its anchor label.</summary>
    public enum QdManualRowChangeKind
    {
        Add,
        Update,
        Delete,
    }

    /// <summary>
    /// How equal rows are merged: Normal merges all of them, Small only neighbours, None never.
    /// </summary>
    public enum QdMergeMode
    {
        Normal,
        Small,
        None,
    }

    /// <summary>How many processing underlines a length or height cell gets in the CAD table.</summary>
    public enum QdCellUnderlineKind
    {
        None,
        Single,
        Double,
    }
}
