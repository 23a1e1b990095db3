using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using System.ServiceModel;
using MinoTia.Tracing;

namespace Minotia.Configuration
{
    /// <summary>
    /// Gives the services the configuration of the host that runs them.
    /// </summary>
    public static class ConfigurationManager
    {
        private static System.Configuration.Configuration _configuration;

        /// <summary>
        /// The configuration of the service that handles the call on this thread: the host's own
        /// configuration file, opened once. Null where no WCF call is in progress on this thread.
        /// </summary>
        public static System.Configuration.Configuration GetCurrentServiceConfiguration()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                if (OperationContext.Current == null)
                    return null;
                if (_configuration == null)
                    _configuration = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                return _configuration;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// The appSettings of the host's configuration.
        /// </summary>
        public static NameValueCollection AppSettings
        {
            get { return System.Configuration.ConfigurationManager.AppSettings; }
        }
    }
}
