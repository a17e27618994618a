// Stand-in for ProcessStartInfo.StandardInputEncoding, which net48 lacks. The framework writes a child's
// stdin in Console.InputEncoding and has no per-process setting, so the value is only kept here.
using System.Runtime.CompilerServices;
using System.Text;

namespace System.Diagnostics;

internal static class ProcessStartInfoEncoding
{
    private static readonly ConditionalWeakTable<ProcessStartInfo, Encoding> encodings = new();

    extension(ProcessStartInfo start)
    {
        public Encoding? StandardInputEncoding
        {
            get => encodings.TryGetValue(start, out var encoding) ? encoding : null;
            set
            {
                encodings.Remove(start);
                if (value is not null) encodings.Add(start, value);
            }
        }
    }
}
