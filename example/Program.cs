// The start: a short console host (to be filled in by the start issue).
namespace Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
        }
    }
}
