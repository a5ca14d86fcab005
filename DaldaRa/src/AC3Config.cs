using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml;

namespace DaldaRa
{
    /// <summary>
    /// Settings handed to the Ac3 filter through <see cref="IAC3Config"/>: a dictionary from
    /// setting name to a bool, int, double or string value. The filter reads them by name.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class AC3Config : IAC3Config
    {
        private const int S_OK = 0;
        private const int E_FAIL = unchecked((int)0x80004005);

        private readonly Dictionary<string, object> _configDictionary = new Dictionary<string, object>();

        public Dictionary<string, object> ConfigDictionary
        {
            get { return _configDictionary; }
        }

        /// <summary>
        /// Loads settings from XML of the form
        /// &lt;AC3Config&gt;&lt;Setting Name="format" Type="int32" Value="2"/&gt;&lt;/AC3Config&gt;,
        /// where Type is bool, int32, float or text. Loaded settings replace those of the same name.
        /// </summary>
        public void SetSettingsByXml(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            foreach (XmlElement setting in document.DocumentElement.GetElementsByTagName("Setting"))
            {
                string value = setting.GetAttribute("Value");
                object typedValue;
                switch (setting.GetAttribute("Type"))
                {
                    case "bool":
                        typedValue = bool.Parse(value);
                        break;
                    case "int32":
                        typedValue = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "float":
                        typedValue = double.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    default:
                        typedValue = value;
                        break;
                }
                _configDictionary[setting.GetAttribute("Name")] = typedValue;
            }
        }

        #region IAC3Config Members

        /// <summary>
        /// Non-zero: the configuration can be used.
        /// </summary>
        public int is_ok()
        {
            return 1;
        }

        public int get_bool(string name, ref bool value)
        {
            object v;
            if (!_configDictionary.TryGetValue(name, out v))
                return E_FAIL;
            value = Convert.ToBoolean(v, CultureInfo.InvariantCulture);
            return S_OK;
        }

        public int get_int32(string name, out int value)
        {
            object v;
            value = 0;
            if (!_configDictionary.TryGetValue(name, out v))
                return E_FAIL;
            value = Convert.ToInt32(v, CultureInfo.InvariantCulture);
            return S_OK;
        }

        public int get_float(string name, out double value)
        {
            object v;
            value = 0;
            if (!_configDictionary.TryGetValue(name, out v))
                return E_FAIL;
            value = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            return S_OK;
        }

        /// <summary>
        /// Copies the text into the caller's buffer, cut to size - 1 characters and zero-ended.
        /// </summary>
        public int get_text(string name, char[] value, int size)
        {
            object v;
            if (!_configDictionary.TryGetValue(name, out v) || size <= 0)
                return E_FAIL;
            string text = Convert.ToString(v, CultureInfo.InvariantCulture);
            int count = Math.Min(text.Length, Math.Min(size, value.Length) - 1);
            text.CopyTo(0, value, 0, count);
            value[count] = '\0';
            return S_OK;
        }

        public int set_bool(string name, bool value)
        {
            _configDictionary[name] = value;
            return S_OK;
        }

        public int set_int32(string name, int value)
        {
            _configDictionary[name] = value;
            return S_OK;
        }

        public int set_float(string name, double value)
        {
            _configDictionary[name] = value;
            return S_OK;
        }

        public int set_text(string name, char[] value)
        {
            _configDictionary[name] = new string(value).TrimEnd('\0');
            return S_OK;
        }

        #endregion
    }
}
