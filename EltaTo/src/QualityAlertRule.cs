namespace EltaTo
{
    /// <summary>
    /// Operator holds one of "&gt;", "&gt;=", "&lt;", "&lt;=" as text.
    /// </summary>
    public class QualityAlertRule
    {
        public string ColumnName { get; set; } // 对应 CSV 中的列名，如 "PSI"
        public float Threshold { get; set; }   // 阈值
        public string Operator { get; set; } = ">=";   // 运算符 ">", ">=", "<", "<="
        public bool IsEnabled { get; set; }    // 是否启用
    }
}
