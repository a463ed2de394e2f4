/*
 * Defines two nesting helpers: a wrapper around a two-level dictionary that maps group keys to
 * named Point2 values, and an exception that carries an error code and sometimes a part id.
 */
using System;
using TortaRia.RecNest.Geometry;
using System.Collections.Generic;

namespace TortaRia.RecNest.Packing
{
    internal sealed class XgaTrustedGroups
    {
        /// <summary>
        /// This one shared instance starts with no groups, and its outer keys are compared
        /// ordinally, so group names match case-sensitively.
        /// </summary>
        internal static readonly XgaTrustedGroups Empty = new XgaTrustedGroups(new Dictionary<string, IDictionary<string, Point2>>(StringComparer.Ordinal));

        internal XgaTrustedGroups(IDictionary<string, IDictionary<string, Point2>> groups)
        {
            Groups = groups;
        }

        internal IDictionary<string, IDictionary<string, Point2>> Groups { get; }
    }

    public sealed class XgaNestingException : Exception
    {
        /// <summary>
        /// PartId stays null with this constructor.
        /// </summary>
        public XgaNestingException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public XgaNestingException(string errorCode, string message, string partId) : base(message)
        {
            ErrorCode = errorCode;
            PartId = partId;
        }

        public string ErrorCode { get; }
        public string PartId { get; }
    }
}
