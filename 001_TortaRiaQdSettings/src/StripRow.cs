/*
 * Holds one strip row's editable values. String fields start empty rather than null, and Clone
 * makes a member-wise copy, which fully separates the copies because every member is a string or a
 * bool.
 */
namespace TortaRia.QdSettings
{
    public sealed class StripRow
    {
        public string Material { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public string Width { get; set; } = string.Empty;
        public string Thick { get; set; } = string.Empty;
        public bool JgOn { get; set; }
        public string Jg { get; set; } = string.Empty;
        public bool LayerOn { get; set; }
        public string Layer { get; set; } = string.Empty;

        public StripRow Clone() => (StripRow)MemberwiseClone();
    }
}
