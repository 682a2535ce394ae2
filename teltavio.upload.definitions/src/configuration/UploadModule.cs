/*
 * Defines a configuration section that holds named upload modules, each with a required type and a
 * list of name/value settings. UploadModulesHandler exposes the modules as its default collection,
 * so uploadModule elements sit directly inside the section. Each UploadModuleElement is itself a
 * collection of setting elements keyed by name. Adapters read their values through GetSetting or
 * list matching keys with IsPartialSettingPresent.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Linq;

namespace teltavio.upload.definitions.configuration
{
/// <summary>
/// UploadModuleCollection class, for configuration. 
/// </summary>
    public class UploadModuleCollection : ConfigurationElementCollection
    {
        protected override string ElementName
        {
            get { return "uploadModule"; }
        }

        /// <summary>
        /// BasicMap lets child elements appear directly, without add, remove or clear tags.
        /// </summary>
        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        public UploadModuleElement this[int index]
        {
            get { return BaseGet(index) as UploadModuleElement; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new UploadModuleElement();
        }

        /// <summary>
        /// Modules are identified by their required name attribute.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((UploadModuleElement)element).Name;
        }

        protected override bool IsElementName(string elementName)
        {
            // Only child elements named uploadModule are read as modules.
            return !String.IsNullOrEmpty(elementName) && elementName == ElementName;
        }

    }

    public class UploadModuleSettingElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return base["name"] as string; }
            set { base["name"] = value; }
        }

        [ConfigurationProperty("value", IsRequired = true)]
        public string Value
        {
            get { return base["value"] as string; }
            set { base["value"] = value; }
        }

    }
    public class UploadModuleElement : ConfigurationElementCollection
    {
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return base["name"] as string; }
            set { base["name"] = value; }
        }

        [ConfigurationProperty("type", IsRequired = true)]
        public string Type
        {
            get { return base["type"] as string; }
            set { base["type"] = value; }
        }

        protected override string ElementName
        {
            get { return "setting"; }
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        public UploadModuleSettingElement this[int index]
        {
            get { return BaseGet(index) as UploadModuleSettingElement; }
        }

        public UploadModuleSettingElement this[string name]
        {
            // BaseGet returns null for an unknown name, so this indexer gives null rather than
            // throwing.
            get { return BaseGet(name) as UploadModuleSettingElement; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new UploadModuleSettingElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((UploadModuleSettingElement)element).Name;
        }

        protected override bool IsElementName(string elementName)
        {
            return !String.IsNullOrEmpty(elementName) && elementName == ElementName;
        }


        /// <summary>
        /// Unlike the name indexer, a missing setting makes the Value access throw a
        /// NullReferenceException; checkExistsConfigAdapter catches it.
        /// </summary>
        public string GetSetting(string name)
        {
            UploadModuleSettingElement settingElement = BaseGet(name) as UploadModuleSettingElement;
            return settingElement.Value;
        }

        /// <summary>
        /// Matches skey anywhere in each setting name and skips only the exact name skey plus
        /// "formname": with keys "x.a", "x.formname" and "y.b", skey "x." returns just "x.a".
        /// </summary>
        public string[] IsPartialSettingPresent(string skey) // skey = (adaptercount.ToString + ".")
        {
            ArrayList indexOfKeys = new ArrayList();
            object[] arOfKeys = this.BaseGetAllKeys();
            // Keys are turned into strings so the ArrayList can later be copied to a string array.
            string[] stringNames = arOfKeys.Where(x => x != null).Select(x => x.ToString()).ToArray();
            for (int i = 0; i < stringNames.Length; i++ )
            {
                if (stringNames[i].IndexOf(skey) > -1) if (!stringNames[i].Equals(skey + "formname")) indexOfKeys.Add(stringNames[i]);
            }
            string[] indexes = (string [])indexOfKeys.ToArray(typeof(string));
            return indexes;
            }
    }


/// <summary>
/// upload modules configuration section handler, loader class
/// </summary>
    public class UploadModulesHandler : ConfigurationSection
    {
        /// <summary>
        /// An empty property name with IsDefaultCollection makes the module elements children of
        /// the section element itself.
        /// </summary>
        [ConfigurationProperty("", IsDefaultCollection = true, IsKey = false, IsRequired = true)]
        public UploadModuleCollection UploadModules
        {
            get { return this[""] as UploadModuleCollection; }
            set { this[""] = value; }
        }
    }
}
