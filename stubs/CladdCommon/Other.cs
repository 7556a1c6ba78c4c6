// Stand-in for the maker's CladdCommon library (not served): its models, interfaces and logging.
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CladdCommon.Models
{
    public sealed class TuningVersion(string text)
    {
        public override string ToString() => text;
    }

    public sealed class Tuning(string id, TuningVersion? leftVersion, TuningVersion? rightVersion)
    {
        public string Id { get; } = id;
        public TuningVersion? LeftVersion { get; } = leftVersion;
        public TuningVersion? RightVersion { get; } = rightVersion;
    }
}

namespace CladdCommon.Interfaces
{
    public interface IDataStore
    {
    }
}

namespace CladdCommon.Logging
{
    public static class RotatingFileLoggerProvider
    {
        /// <summary>Logs at <paramref name="level"/> to a file under the program's folder that rolls over daily.</summary>
        public static void AddLoggingToHost(ILoggingBuilder builder, HostBuilderContext hostContext, LogLevel level)
        {
            builder.SetMinimumLevel(level);
            builder.AddFile(Path.Combine(AppContext.BaseDirectory, "Logs", "ElteRen-{Date}.log"), level);
        }
    }
}
