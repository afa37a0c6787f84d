namespace AppStart
{
    using System;
    using System.IO;
    using System.Xml.Linq;

    /// <summary>
    /// The loader's configuration file (loader.xml): names the version folder the loader starts.
    /// </summary>
    public class AppStartConfig
    {
        private readonly string _path;
        private readonly XDocument _document;

        private AppStartConfig(string path, XDocument document)
        {
            _path = path;
            _document = document;
        }

        /// <summary>
        /// Version folder to start, such as "srv6.3.0".
        /// </summary>
        public string AppVersion
        {
            get => _document.Root.Element("AppVersion")?.Value;
            set => _document.Root.SetElementValue("AppVersion", value);
        }

        /// <summary>
        /// Reads the configuration file at the given path.
        /// </summary>
        /// <exception cref="ConfigFileMissingException">The file does not exist.</exception>
        public static AppStartConfig Load(string path)
        {
            try
            {
                return new AppStartConfig(path, XDocument.Load(path));
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                throw new ConfigFileMissingException("Configuration file missing: " + path, ex);
            }
        }

        /// <summary>
        /// Writes the configuration back to the file it was loaded from, keeping its other content.
        /// </summary>
        public void Update()
        {
            _document.Save(_path);
        }
    }
}
