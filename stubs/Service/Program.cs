// Stand-in of the game's online service: the start of the process.
namespace Service
{
    public static class Program
    {
        public static void Main(string[] args) { ServiceHost.Build(args).Run(); }
    }
}
