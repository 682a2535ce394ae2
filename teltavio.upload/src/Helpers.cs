/*
 * Loads an upload adapter at run time from a DLL next to the running assembly, named after the
 * module's Type setting, so a Type of "SCP" loads "teltavio.upload.adapter.SCP.dll". The first
 * class in that assembly that implements IUploadAdapter is created through its parameterless
 * constructor and then given the module's config. Every failure is logged and rethrown, so the
 * caller decides whether to skip the module.
 */
using teltavio.upload.definitions;
using teltavio.upload.definitions.configuration;
using teltavio.upload.definitions.Exceptions;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace teltavio.upload
{
    internal static class Helpers
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Probeer de configured upload dll te laden op basis van de Type eigenschap:
        /// teltavio.upload.adapter.{Type}.dll
        /// </summary>
        /// <param name="uploadModule">Geconfigureerde upload module.</param>
        /// <returns>
        /// Upload adapter object.
        /// </returns>
        public static IUploadAdapter GetConfiguredUploadAdapter(UploadModuleElement uploadModule)
        {
            IUploadAdapter uAdapter = null;

            try
            {
                string strExeFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                Assembly a = Assembly.LoadFrom(string.Format("{1}\\teltavio.upload.adapter.{0}.dll", uploadModule.Type, strExeFilePath));
                // When several classes match, only the first one is used, in the order GetTypes
                // returns them.
                Type type = (from x in a.GetTypes()
                             where x.IsClass &&
                                   x.GetInterfaces().Contains(typeof(IUploadAdapter))
                             select x).FirstOrDefault();

                if (type == null)
                {
                    logger.Warn("Geconfigureerd type {0} is geen uploadModule.", uploadModule.Name);
                    throw new AdapterException(string.Format("Geconfigureerd type {0} is geen uploadModule.", uploadModule.Name));
                }

                logger.Debug("Laden van library {0}", type.ToString());
                uAdapter = Activator.CreateInstance(type) as IUploadAdapter;
                // Config is assigned after construction, so the adapter's constructor cannot rely
                // on it yet.
                uAdapter.config = uploadModule;
            }
            catch (TargetInvocationException ex)
            {
                // An exception thrown by the adapter's constructor arrives wrapped in
                // TargetInvocationException, so the inner exception is the one logged.
                logger.ErrorException(string.Format("TargetInvocationException fout bij het initialiseren van adapter {0}.", uploadModule.Type), ex.InnerException);
                throw;
            }
            catch (Exception ex)
            {
                logger.ErrorException(string.Format("Fout bij het initialiseren van adapter {0}.", uploadModule.Type), ex);
                throw;
            }

            return uAdapter;
        }
    }
}
