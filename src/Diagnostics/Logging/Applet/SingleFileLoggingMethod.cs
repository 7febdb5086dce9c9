/*
 * Supplies a file logging method with SharedLog set to false; unlike the shared variant,
 * GetInstance builds a new object on each call.
 */
namespace Diagnostics.Logging.Applet
{
    public class SingleFileLoggingMethod : FileLoggingMethod
    {
        public static LoggingMethod GetInstance()
        {
            return new SingleFileLoggingMethod();
        }

        protected override bool SharedLog
        {
            get
            {
                return false;
            }
        }
    }
}
