/*
 * Exposes ring extraction to AutoLISP as hs-getinrings. A call parses a list of entity names and
 * numeric parameters, then reads each entity into edge primitives. Those primitives are normalized
 * into a topology, split into faces and passed through SliverMerger under the parsed limits. One
 * entity per resulting face is appended to the current space on the current layer. The call
 * returns the new object IDs, or nil when there is no active document, no faces result, or any
 * step throws, in which case the message is written to the command line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using DalviRio.GetInRings.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DalviRio.GetInRings.Cad;

public static class LispApi
{
    [LispFunction("hs-getinrings")]
    public static ResultBuffer? GetInRings(ResultBuffer? arguments)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return null;
        }

        try
        {
            var request = Parse(arguments);
            // An exception after this point leaves the transaction uncommitted, and disposing it
            // then aborts, so no partial entities remain in the drawing.
            using var transaction = document.Database.TransactionManager.StartTransaction();
            var primitives = new List<EdgePrimitive>();
            var containsRegion = false;
            foreach (var objectId in request.ObjectIds)
            {
                // Null or erased IDs and non-entity objects are skipped silently rather than
                // failing the call.
                if (!objectId.IsNull && !objectId.IsErased && transaction.GetObject(objectId, OpenMode.ForRead) is Entity entity)
                {
                    containsRegion |= entity is Region;
                    primitives.AddRange(CurveReader.Read(
                        entity,
                        transaction,
                        request.Parameters.Limits.Tolerance));
                }
            }
            if (containsRegion)
            {
                document.Editor.WriteMessage("\n面域按边界参与计算；带孔面域的内外轮廓分别筛选，不作扣孔面积统计。");
            }

            var faces = FaceExtractor.Extract(
                TopologyBuilder.Normalize(primitives, request.Parameters.Limits.Tolerance));
            var result = SliverMerger.Apply(faces, request.Parameters.Limits);
            if (result.Count == 0)
            {
                // Committing with nothing to write ends the read-only transaction normally; the
                // caller gets nil.
                transaction.Commit();
                return null;
            }

            var currentSpace = (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
            var createdIds = new List<ObjectId>();
            foreach (var face in result)
            {
                var entity = FaceEntityWriter.Create(face, request.Parameters.Limits.Tolerance);
                entity.LayerId = document.Database.Clayer;
                var objectId = currentSpace.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
                createdIds.Add(objectId);
            }

            transaction.Commit();
            // Values typed as ObjectId reach AutoLISP as a list of entity names.
            return new ResultBuffer(createdIds
                .Select(objectId => new TypedValue((int)LispDataType.ObjectId, objectId))
                .ToArray());
        }
        catch (System.Exception exception)
        {
            document.Editor.WriteMessage("\nHS-GETINRINGS 错误：" + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// The expected shape is ListBegin, zero or more ObjectId values, ListEnd, then numbers handed
    /// to RingParameters.Parse. At least seven values are needed in total, so an empty list must be
    /// followed by five numbers and a one-entity list by four.
    /// </summary>
    private static LispRequest Parse(ResultBuffer? arguments)
    {
        if (arguments is null)
        {
            throw new ArgumentNullException(nameof(arguments), "参数列表不能为空。");
        }

        var values = arguments.AsArray();
        if (values.Length < 7 || values[0].TypeCode != (int)LispDataType.ListBegin)
        {
            throw new ArgumentException("第一个参数必须是图元名列表。");
        }

        var objectIds = new List<ObjectId>();
        var index = 1;
        while (index < values.Length && values[index].TypeCode != (int)LispDataType.ListEnd)
        {
            if (values[index].TypeCode != (int)LispDataType.ObjectId
                || values[index].Value is not ObjectId objectId)
            {
                throw new ArgumentException("图元列表中包含非图元值。");
            }
            objectIds.Add(objectId);
            index++;
        }

        // Running out of values without finding ListEnd means the list was never closed.
        if (index >= values.Length || values[index].TypeCode != (int)LispDataType.ListEnd)
        {
            throw new ArgumentException("图元列表缺少结束标记。");
        }
        index++;

        var numbers = values
            .Skip(index)
            .Select(ToDouble)
            .ToArray();
        return new LispRequest(objectIds, RingParameters.Parse(numbers));
    }

    /// <summary>
    /// Accepts reals and 16- or 32-bit integers and converts them with the invariant culture;
    /// anything else, such as a string or a nested list, throws.
    /// </summary>
    private static double ToDouble(TypedValue value)
    {
        if (value.TypeCode != (int)LispDataType.Double
            && value.TypeCode != (int)LispDataType.Int16
            && value.TypeCode != (int)LispDataType.Int32)
        {
            throw new ArgumentException("环参数必须是数值。");
        }
        return Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
    }

    private sealed class LispRequest
    {
        internal LispRequest(IReadOnlyList<ObjectId> objectIds, RingParameters parameters)
        {
            ObjectIds = objectIds;
            Parameters = parameters;
        }

        internal IReadOnlyList<ObjectId> ObjectIds { get; }
        internal RingParameters Parameters { get; }
    }
}
