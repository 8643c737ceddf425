namespace norteRo
{
    /// <summary>
    /// Type of a stock movement document (flag_type of entmvt, t_flag_type of its lines): up to 127 entries,
    /// 128 to 255 exits, except 133 and 134, which are receipts.
    /// </summary>
    public enum TypeMvt
    {
        SortieDefectueux = 136
    }
}

namespace norteRo.VariableGlobale
{
    /// <summary>
    /// Type of a voucher (type_bon of bon).
    /// </summary>
    public enum TypeBon
    {
        Dotation
    }
}
