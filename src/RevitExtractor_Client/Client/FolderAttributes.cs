/*
 * Keeps name/value attributes for a folder in a ".properties" file inside that folder, written as
 * one "name = value" line per entry. Create checks that the folder exists, then loads any existing
 * file into an in-memory dictionary. The Attr properties read and write only that dictionary, and
 * only Save writes it back, replacing the whole file. hasAttributes only tests whether the file is
 * present, and Dispose does nothing, so changes that are not saved are lost.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;


namespace Autodesk.RevitExtractor
{
    public class FolderAttributes : IDisposable
    {
        public const string ATTRIBUTE_FILE_NAME = ".properties";
        public const string PROPERTY_TEMPLATE = "{0} = {1}";
        
        //currently A360 requirement is to provide "Category, Type, Name", should be customized later
        public const string PROPERTY_CATEGORY = "Category";
        public const string PROPERTY_TYPE = "Type";
        public const string PROPERTY_NAME = "Name";

        /// <summary>
        /// Folder that contains the properties file. Read only
        /// </summary>
        private readonly string m_Dir;
        /// <summary>
        /// Public interface for the folder path containing the properties file
        /// </summary>
        public string Folder { get { return m_Dir; } }
        public string AttrCategory
        {
            get { return GetAttribute(PROPERTY_CATEGORY);}
            set { SetAttribute(PROPERTY_CATEGORY, value);}
        }

        public string AttrType
        {
            get { return GetAttribute(PROPERTY_TYPE); }
            set { SetAttribute(PROPERTY_TYPE, value); }
        }

        public string AttrName
        {
            get { return GetAttribute(PROPERTY_NAME); }
            set { SetAttribute(PROPERTY_NAME, value); }
        }

        /// <summary>
        /// Holds every attribute loaded or set. GetAttribute returns null for a missing name, and
        /// SetAttribute adds a new name or overwrites an existing one, so each name appears once.
        /// </summary>
        private readonly Dictionary<string, string> m_Properties = new Dictionary<string, string>();

        private FolderAttributes(string dir)
        {
            m_Dir = dir;
        }

        private string GetAttribute(string name)
        {
            string value = null;
            if (!m_Properties.TryGetValue(name, out value))
                return null;

            return value;
        }

        private void SetAttribute(string name, string value)
        {
            if (!m_Properties.ContainsKey(name))
                m_Properties.Add(name, value);
            else
                m_Properties[name] = value;
        }
        /// <summary>
        /// Reading stops at the end of the file or at the first empty line. Each line is split at
        /// its first '=' only, so a value may itself contain '=', e.g. "Name = a=b" gives Name →
        /// "a=b". A line with no '=', or a name that was already loaded, makes this throw.
        /// </summary>
        private void Initialize()
        {
            string propertyFile = Path.Combine(m_Dir, ATTRIBUTE_FILE_NAME);
            if (File.Exists(propertyFile))
            {
                string line = null;
                using (StreamReader reader = new StreamReader(propertyFile, Encoding.UTF8, false))
                {
                    line = reader.ReadLine();
                    while (!String.IsNullOrEmpty(line))
                    {
                        string[] values = line.Split('=', 2);
                        m_Properties.Add(values[0].Trim(), values[1].Trim());
                        line = reader.ReadLine();
                    }
                }
            }
        }
        
        public void Save()
        {
            // Opened with append set to false, so each save rewrites the file from the dictionary,
            // and entries follow the dictionary's enumeration order.
            using (var writer = new StreamWriter(Path.Combine(m_Dir, ATTRIBUTE_FILE_NAME), false, Encoding.UTF8))
            {
                foreach (var name in m_Properties.Keys)
                {
                    string content = string.Format(PROPERTY_TEMPLATE, name, m_Properties[name]);
                    writer.WriteLine(content);
                }
            }
        }

        public void Dispose() { }

        /// <summary>
        /// Throws FileNotFoundException instead of returning false when the folder itself is
        /// missing.
        /// </summary>
        public static bool hasAttributes(string dir)
        {
            if (!Directory.Exists(dir))
                throw new FileNotFoundException("The specified folder doesn't exist", dir);

            return File.Exists(Path.Combine(dir, ATTRIBUTE_FILE_NAME));
        }

        /// <summary>
        /// Only this factory builds instances, so every instance has already loaded its folder's
        /// file if one existed.
        /// </summary>
        public static FolderAttributes Create(string dir)
        {
            if (!Directory.Exists(dir))
                throw new FileNotFoundException("The specified folder doesn't exist", dir);

            var result = new FolderAttributes(dir);
            result.Initialize();

            return result;
        }
    }
}
