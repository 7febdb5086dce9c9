/*
 * Supplies a file logging method with SharedLog set to true, built once by the static constructor;
 * GetInstance returns that same object on every call.
 */
namespace Diagnostics.Logging.Applet
{
    public class SharedFileLoggingMethod: FileLoggingMethod
    {
        protected static SharedFileLoggingMethod _singleton;

        static SharedFileLoggingMethod()
        {
            _singleton = new SharedFileLoggingMethod();
        }

        public static LoggingMethod GetInstance()
        {
            return _singleton;
        }

        protected override bool SharedLog
        {
            get
            {
                return true;
            }
        }
    }
}
