/*
 * Central list of the QD extended-data names: the fields the setting command offers, fixed names
 * for the strip slots, statistic names that are only read back, and predicates that decide whether
 * an entity name counts as a QD setting or as readable.
 */
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.QdSettings
{
    /// <summary>QD 需要的扩展数据字段。单一来源，设置命令、批量读取命令都引用这里。</summary>
    public sealed class QdszField
    {
        public QdszField(string app, string label, bool defaultChecked, string hint = "")
        {
            App = app;
            Label = label;
            DefaultChecked = defaultChecked;
            Hint = hint;
        }

        public string App { get; }

        public string Label { get; }

        public bool DefaultChecked { get; }

        public string Hint { get; }
    }

    public static class QdszKeys
    {
        /// <summary>
        /// Shared hint for the length and height fields in Fields, shown as the tip for both.
        /// </summary>
        const string SizeHint = "一般不勾选：QD 自动提取边界长宽。\n填写后 QD 按此值开单，+20/-20 表示在边界尺寸上加减。";

        /// <summary>
        /// Position, Length and Height repeat App names used in Fields, so they must stay identical
        /// to those entries.
        /// </summary>
        public const string Position = "02施工部位";
        public const string Length = "05石材长度";
        public const string Height = "06石材高度";
        /// <summary>
        /// SizeSource has no Fields entry; it reaches AllApps only through the extra names listed
        /// there.
        /// </summary>
        public const string SizeSource = "QD尺寸来源";
        // 粘条数据固定 5 组（宽度/图层按槽位起名，不随增删重排）
        public const string ZtWidth = "21粘条宽度";
        public const string ZtJg = "22粘条加工";
        public const string ZtLayer = "23粘条图层";
        /// <summary>
        /// Number of strip row slots; the strip dialog always builds exactly this many row editors
        /// and pads missing rows with empty ones.
        /// </summary>
        public const int ZtRowCount = 5;

        /// <summary>All 按钮 / 自动识别认这些应用的实体是 QD 选中的。</summary>
        public static bool IsQdApp(string app) => SettingApps.Contains(app) || app.StartsWith("QD", System.StringComparison.Ordinal);

        /// <summary>本命令会设置的全部应用实体名。</summary>
        public static IEnumerable<string> AllApps => Fields.Select(f => f.App)
            .Concat(new[] { ZtWidth, ZtJg, ZtLayer, SizeSource, "QD粘条行", "08加工说明" })
            .Concat(StatApps);

        /// <summary>读取范围 ⊃ 设置范围：可读的既包括本命令会设的（AllApps），也包括 QD 在多实体情况下回写的统计值（只可用于读回样本）。注意设置绝不能用本方法判断目标名。</summary>
        public static bool IsReadApp(string app)
        {
            // Exact names from AllApps are checked first with ordinal comparison; AllApps builds a
            // new sequence on every call. Otherwise a name passes when it is QD_ plus two digits
            // and ends in 编号, 数量 or 加工说明. For example "QD_01数量" passes, while "QD_1数量" fails
            // because index 4 is not a digit.
            if (System.Linq.Enumerable.Contains(AllApps, app, System.StringComparer.Ordinal))
                return true;
            return app.Length > 5 && app.StartsWith("QD_", System.StringComparison.Ordinal)
                && char.IsDigit(app[3]) && char.IsDigit(app[4])
                && (app.EndsWith("编号", System.StringComparison.Ordinal) || app.EndsWith("数量", System.StringComparison.Ordinal) || app.EndsWith("加工说明", System.StringComparison.Ordinal));
        }

        /// <summary>QD 自动开单依赖的石材参数。</summary>
        public static readonly QdszField[] Fields =
        {
            new QdszField("01石材分箱", "石材分箱", false),
            new QdszField("02施工部位", "施工部位", true),
            new QdszField("03材料名称", "材料名称", true),
            new QdszField("07石材厚度", "石材厚度", true),
            new QdszField("10备注", "备注", false),
            new QdszField("05石材长度", "石材长度", false, SizeHint),
            new QdszField("06石材高度", "石材高度", false, SizeHint)
        };

        /// <summary>QD 只写这些保留名，读取不出来也不能记成"读不到"。</summary>
        public static readonly string[] StatApps =
        {
            "QD数量", "QD面积", "QD粘条面积", "QD粘条材料面积", "QD最终长度", "QD最终高度", "QD加工统计", "QD图块统计"
        };

        /// <summary>可设置的 QD 应用实体，用于自动识别"当前选中的是不是 QD 物料"。精确名称集合（大小写敏感）。</summary>
        static readonly System.Collections.Generic.HashSet<string> SettingApps = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "01石材分箱", "02施工部位", "03材料名称", "04石材编号", "05石材长度", "06石材高度", "07石材厚度",
            "08加工说明", "09清单编号全文", "10备注", "21粘条宽度", "22粘条加工", "23粘条图层", "22jglen"
        };
    }
}
