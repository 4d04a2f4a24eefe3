/*
 * Entry point of the stand-in Graph service: builds the app with GraphServerApp and runs it.
 */
namespace GraphServer;

public static class Program
{
    public static void Main(string[] args) => GraphServerApp.Create(args).Run();
}
