/*
 * Collapses the values one property has across several selected entities into one summary: the
 * shared value when every entity agrees, otherwise a mixed flag, plus the non-empty distinct
 * values ranked by how often they occur.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.QdSettings
{
    public sealed class QdszAggregate
    {
        private QdszAggregate(string value, bool mixed, IReadOnlyList<string> distinct)
        {
            Value = value;
            IsMixed = mixed;
            Distinct = distinct;
        }

        /// <summary>IsMixed 为假时有效值；空字符串表示这一组都没有这项数据。</summary>
        public string Value { get; }

        public bool IsMixed { get; }

        /// <summary>不同取值，按出现次数从多到少排。</summary>
        public IReadOnlyList<string> Distinct { get; }

        /// <summary>
        /// Null is turned into empty first, so null and empty count as the same value. Example:
        /// {"a","a",""} gives Value "", IsMixed true, Distinct ["a"]. An empty input gives Value
        /// "", IsMixed false. Distinct values with equal counts keep their first-seen order.
        /// </summary>
        public static QdszAggregate Of(IEnumerable<string> values)
        {
            var all = values.Select(v => v ?? string.Empty).ToList();
            var distinct = all.Where(v => v.Length > 0).GroupBy(v => v, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
            // 空值也是实实在在的取值：混杂指被选中的实体之间存在差异。
            if (all.Count > 0 && all.All(v => StringComparer.Ordinal.Equals(v, all[0])))
                return new QdszAggregate(all[0], false, distinct);
            return new QdszAggregate(string.Empty, all.Count > 1, distinct);
        }
    }
}
