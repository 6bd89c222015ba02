// Helper for non-compat framework types
internal static class OleAutomationConverter
{
    /// <summary>
    /// OLE currency is a 64-bit integer scaled by 10,000, so 12345 becomes 1.2345.
    /// </summary>
    public static decimal DecimalFromCurrency(long cy)
    {
        return decimal.FromOACurrency(cy);
    }

    public static System.DateTime DateFromOleDate(double date)
    {
        return System.DateTime.FromOADate(date);
    }

    public static long CurrencyFromDecimal(decimal value)
    {
        // This is the inverse of DecimalFromCurrency; values outside the scaled 64-bit range throw
        // OverflowException.
        return decimal.ToOACurrency(value);
    }

    public static double OleDateFromDate(System.DateTime value)
    {
        return value.ToOADate();
    }
}
