namespace Obtarel.Pmu.Analysis.Trends
{
    /// <summary>
    /// Makes text safe inside a quoted JavaScript string.
    /// </summary>
    public static class StringHelper
    {
        public static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
