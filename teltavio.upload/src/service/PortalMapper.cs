/*
 * Declares only a class logger; the class has no other members.
 */
using NLog;

namespace teltavio.upload.service
{
    public static class PortalMapper
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
