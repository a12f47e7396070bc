/*
 * Process entry point: hands the arguments to Cli.RunAsync with the console writers and returns
 * its exit code.
 */
namespace JobWatcher;

public static class Program
{
    public static Task<int> Main(string[] args) => Cli.RunAsync(args, Console.Out, Console.Error);
}
