using System.Reflection;

namespace CustomBuildings.Tests;

/// <summary>Runs one game session, named by a method of <see cref="Scenarios"/>, in this process:
/// <c>dotnet CustomBuildings.Tests.dll &lt;scenario&gt; &lt;game folder&gt;</c>. The tests start it
/// as a child process, one session per process, as the plug-in's static state needs.</summary>
public static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            typeof(Scenarios).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static)!.Invoke(null, new object[] { args[1] });
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine((e as TargetInvocationException)?.InnerException ?? e);
            return 1;
        }
    }
}
