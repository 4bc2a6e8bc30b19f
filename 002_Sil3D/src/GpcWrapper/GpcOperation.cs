namespace GpcWrapper
{
    public enum GpcOperation
    {
        Difference,
        Intersection,
        XOr,
        Union
    }
}
