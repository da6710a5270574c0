namespace BelmeZa.Extension
{
    public static class StringExtension
    {
        // A path inside a Resources folder, as seen from the project's root.
        public static string ProjectRelative(this string aResourcePath)
        {
            return "Assets/Resources/" + aResourcePath;
        }
    }
}
