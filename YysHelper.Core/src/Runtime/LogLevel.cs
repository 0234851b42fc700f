using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace YysHelper.Core.Runtime;

public enum LogLevel
{
    Info,
    Warn,
    Error
}
