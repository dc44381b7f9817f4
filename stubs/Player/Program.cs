// Stand-in of Unity's player executable (placeholder until the host lands).
namespace Player
{
    public static class Program
    {
        public static int Main(string[] args) { return 0; }
    }
}
