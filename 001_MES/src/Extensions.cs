/*
 * Formats dates as fixed-pattern strings and cuts possibly null error text to at most 255
 * characters, passing null through.
 */
namespace MES;

public static class Extensions
{
   
    public static string ToMesDateTime(this DateTime dateTime) => dateTime.ToString("yyyy-MM-dd HH:mm:ss");
    
    public static string ToMesDate(this DateTime dateTime) => dateTime.ToString("yyyy-MM-dd");
    
    public static string? TrimErrorMessage(this string? str)
    {
        if (str == null) return null;
    
        return str.Length > 255 ? str.Substring(0, 255) : str;
    }
}
