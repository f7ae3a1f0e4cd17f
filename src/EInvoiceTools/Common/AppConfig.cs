/*
 * Exposes the appSettings values as one process-wide instance that is filled once, when the class
 * is first used. LoadConfig uses reflection to find each public property marked with
 * ConfigAttribute. It reads that property's key from appSettings, or falls back to the attribute's
 * default. A required key that is absent throws instead. The text is converted to the property
 * type through ConvertData and stored through the private setter.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;

namespace renviNex.EInvoiceTools.Common
{
    public class AppConfig
    {
        /// <summary>
        /// Created by the static initializer, so an exception from LoadConfig surfaces as a
        /// TypeInitializationException on the first access to Instance.
        /// </summary>
        private static readonly AppConfig instance = new AppConfig();
        private AppConfig()
        {
            LoadConfig();
        }
        #region Properties

        /// <summary>
        /// Gets the Connection URl.
        /// </summary>
        [Config("Urlhost", "http://localhost:32036", false)]
        public string Urlhost { get; private set; }

        /// <summary>
        /// Optional key: if appSettings lacks it, the default applies and nothing is thrown.
        /// </summary>
        [Config("UrlSchemas", "selrobex:", false)]
        public string UrlSchemas { get; private set; }

        /// <summary>
        /// Gets the origins (comma-separated) whose web pages may call the local API.
        /// </summary>
        [Config("CorsOrigins", "*", false)]
        public string CorsOrigins { get; private set; }

        #endregion

        #region Instance
        public static AppConfig Instance
        {
            get { return instance; }
        }
        #endregion

        #region Private Functions

        private static object ConvertData(Type propertyType, string valueStr)
        {
            object value = null;
            // Null and string values pass through unchanged, so a missing optional key with a null
            // default leaves the property null.
            if (valueStr == null || propertyType == typeof(string))
            {
                value = valueStr;
            }
            else
            {
                // Unwraps Nullable types before conversion: the text "5" for an int? property
                // becomes the int 5, while an empty string throws a FormatException.
                Type t = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

                value = Convert.ChangeType(valueStr, t);
            }

            return value;
        }

        #region LoadConfig

        /// <summary>
        /// Load configuration 
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                foreach (PropertyInfo prop in typeof(AppConfig).GetProperties())
                {
                    ConfigAttribute attribute = prop.GetCustomAttribute<ConfigAttribute>();

                    if (attribute != null)
                    {
                        string sourceKey = attribute.Key;
                        string value = attribute.DefaultValue;

                        // A key that is present but empty still wins over the default.
                        if (ConfigurationManager.AppSettings.AllKeys.Contains(sourceKey))
                        {
                            value = ConfigurationManager.AppSettings[sourceKey];
                        }
                        else if (attribute.ThrowExceptionIfSourceNotExist)
                        {
                            // Reached only for keys declared as required, which the one-argument
                            // attribute constructor makes the default.
                            throw new MissingFieldException("Missing appSettings key [" + sourceKey + "] in Web.config file");
                        }

                        object convertVal = ConvertData(prop.PropertyType, value);

                        // SetValue reaches the private setters because the properties themselves
                        // are public.
                        prop.SetValue(this, convertVal);
                    }
                }
            }
            catch (MissingFieldException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #endregion
    }

    /// <summary>
    /// Declare the attribute that binds a property to an appSettings key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ConfigAttribute : Attribute
    {
        /// <summary>
        /// The key is required, and the default is an empty string.
        /// </summary>
        public ConfigAttribute(string key)
        {
            Key = key;
            DefaultValue = string.Empty;
            ThrowExceptionIfSourceNotExist = true;
        }

        /// <summary>
        /// Used by every property here with throwExceptionIfSourceNotExist false, which makes the
        /// key optional.
        /// </summary>
        public ConfigAttribute(string key, string defaultValue, bool throwExceptionIfSourceNotExist)
        {
            Key = key;
            DefaultValue = defaultValue;
            ThrowExceptionIfSourceNotExist = throwExceptionIfSourceNotExist;
        }

        /// <summary>
        /// Gets the Key of Config.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Gets the Default value of Config.
        /// </summary>
        public string DefaultValue { get; private set; }

        /// <summary>
        /// Gets whether a missing key throws an exception.
        /// </summary>
        public bool ThrowExceptionIfSourceNotExist { get; private set; }
    }
}
