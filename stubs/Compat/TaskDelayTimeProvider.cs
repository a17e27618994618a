// Stand-in for the .NET 8 Task.Delay(TimeSpan, TimeProvider, CancellationToken), which net48 lacks; hands on to
// Microsoft.Bcl.TimeProvider's TimeProvider.Delay.
namespace System.Threading.Tasks;

internal static class TaskDelayTimeProvider
{
    extension(Task)
    {
        public static Task Delay(TimeSpan delay, TimeProvider provider, CancellationToken token) => provider.Delay(delay, token);
    }
}
