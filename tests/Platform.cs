using Xunit;

// The tests share one port for the points service replacement.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObnoNia.Tests
{
    static class Platform
    {
        /// <summary>The status code of an ErrorFields entry.</summary>
        public static int Code(string errorFieldsEntry)
        {
            return int.Parse(errorFieldsEntry.Split('|')[0]);
        }
    }
}
