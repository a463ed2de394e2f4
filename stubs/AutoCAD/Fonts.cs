// Stand-in for AutoCAD: the TrueType font of a text style (Autodesk.AutoCAD.GraphicsInterface.FontDescriptor).
namespace Autodesk.AutoCAD.GraphicsInterface
{
    public struct FontDescriptor
    {
        public FontDescriptor(string typeface, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeface;
            Bold = bold;
            Italic = italic;
            CharacterSet = characterSet;
            PitchAndFamily = pitchAndFamily;
        }

        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class TextStyleTableRecord
    {
        public GraphicsInterface.FontDescriptor Font { get; set; }
    }
}
