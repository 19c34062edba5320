// Stand-in for MvvmCross (logging): the IMvxLog contract the host implements and the extension
// methods the core calls on it.
using System;

namespace MvvmCross.Logging
{
    public enum MvxLogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    public interface IMvxLog
    {
        bool Log(MvxLogLevel logLevel, Func<string> messageFunc, Exception exception = null, params object[] formatParameters);
    }

    public static class MvxLogExtensions
    {
        public static void Trace(this IMvxLog logger, string message) => logger.Log(MvxLogLevel.Trace, () => message);

        public static void Debug(this IMvxLog logger, string message) => logger.Log(MvxLogLevel.Debug, () => message);

        public static void Info(this IMvxLog logger, string message) => logger.Log(MvxLogLevel.Info, () => message);

        public static void Warn(this IMvxLog logger, string message) => logger.Log(MvxLogLevel.Warn, () => message);

        public static void Error(this IMvxLog logger, string message) => logger.Log(MvxLogLevel.Error, () => message);

        public static void ErrorException(this IMvxLog logger, string message, Exception exception) => logger.Log(MvxLogLevel.Error, () => message, exception);

        public static void TraceException(this IMvxLog logger, string message, Exception exception) => logger.Log(MvxLogLevel.Trace, () => message, exception);
    }
}
