/*
 * Names four ordering comparisons: less and greater than, each strict or inclusive.
 */
namespace WindowsCommon.TypeConverters
{
    enum ComparisonOperator
    {
        LessThan,
        LessThanOrEqual,
        GreaterThan,
        GreaterThanOrEqual
    }
}
