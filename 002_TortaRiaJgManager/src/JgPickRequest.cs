using System;

namespace TortaRia.JgManager
{
    /// <summary>
    /// 一次到图中拾取的请求：拾取类型、所在方案与行（图块页的方案为 -1），以及是否追加。
    /// </summary>
    public sealed class JgPickRequest : EventArgs
    {
        public JgPickRequest(JgPickKind kind, int schemeIndex, int rowIndex, bool append)
        {
            Kind = kind;
            SchemeIndex = schemeIndex;
            RowIndex = rowIndex;
            Append = append;
        }

        public JgPickKind Kind { get; }
        public int SchemeIndex { get; }
        public int RowIndex { get; }
        public bool Append { get; }
    }
}
