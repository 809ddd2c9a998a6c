// Stand-in for SIPSorcery (not served by any registry here): see README.md, "stubs/SIPSorcery".
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SIPSorcery;

/// <summary>Keeps the logger factory that the stand-in writes its own messages to.</summary>
public static class LogFactory
{
    private static ILoggerFactory _factory = NullLoggerFactory.Instance;

    public static void Set(ILoggerFactory factory) => _factory = factory ?? NullLoggerFactory.Instance;

    internal static ILogger CreateLogger(string category) => _factory.CreateLogger(category);
}
