// Stand-in for pipe access lists, which Mono's pipes lack: the access rules are not applied there.
using System.IO.Pipes;

namespace Fail2Ban4Win;

public class PipeSecurity
{
    public void AddAccessRule(PipeAccessRule rule) { }

    public static implicit operator System.IO.Pipes.PipeSecurity(PipeSecurity security) => null;
}
