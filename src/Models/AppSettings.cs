namespace DorvoVo.Models
{
    /// <summary>
    /// User preferences; each new instance starts with the defaults set below.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// No initializer, so these three paths stay null on a new instance until assigned; readers
        /// must handle null.
        /// </summary>
        public string PreferredJdkPath { get; set; }
        public string LastOpenedFolder { get; set; }
        public string LastOpenedFile { get; set; }
        
        // Para recordar la posición del panel lateral
        public bool IsSidebarOnRight { get; set; } = false;
        
        public double EditorFontSize { get; set; } = 14;
        public double UiFontSize { get; set; } = 13;
        public double ConsoleFontSize { get; set; } = 13;
        public bool AutoSaveEnabled { get; set; } = true;
        public int AutoSaveIntervalSeconds { get; set; } = 30; // Default 30 seconds

        public bool IsSplitViewEnabled { get; set; } = false; // Default: false (Comenzamos con el editor de una sola página)
        public string Theme { get; set; } = "Light";

        public bool IsSidebarVisible { get; set; } = true;
        
    }
}
