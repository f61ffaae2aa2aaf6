using System.Runtime.CompilerServices;

namespace TalneNex.App
{
    /// <summary>.NET Framework 4.8 has no TextBox.PlaceholderText; the text is kept per box.</summary>
    internal static class TextBoxPlaceholder
    {
        private static readonly ConditionalWeakTable<TextBox, string> Texts = new();

        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => Texts.TryGetValue(box, out var text) ? text : "";
                set { Texts.Remove(box); Texts.Add(box, value); }
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Array slices (array[..n]) on .NET Framework 4.8.</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
