/*
 * Declares a custom attribute whose constructor accepts one text argument.
 */
using System;

namespace Licensing
{
    internal class NoteAttribute : Attribute
    {
        public NoteAttribute(string text) { }
    }
}
