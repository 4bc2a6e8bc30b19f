namespace GpcWrapper
{
    internal enum gpc_op
    {
        GPC_DIFF,
        GPC_INT,
        GPC_XOR,
        GPC_UNION
    }
}
