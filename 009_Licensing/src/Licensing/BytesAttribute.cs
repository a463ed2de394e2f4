using System;

namespace Licensing
{
    /// <summary>
    /// The number is accepted but not stored. This is a marker only.
    /// </summary>
    internal class BytesAttribute : Attribute
    {
        public BytesAttribute(int count) { }
    }
}
