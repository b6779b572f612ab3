/*
 * Holds user preferences, persisted as an XML file in the per-user app data folder. The
 * constructor sets defaults, then writes them out if no file exists or reads the file over them if
 * one does; any error there is logged and the fields keep whatever values they have by then.
 * SavePreferences writes elements in a fixed order, and LoadPreferences reads them with a
 * forward-only reader, so both must change together. Window and pill positions are optional and
 * stored as comma-separated integers.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;

namespace GarlaTia
{
  public class PreferencesData
  {
    const string kPreferencesFilename = "com.pelrovex.garlatia.prefs";
    const string kstrXMLPreferencesElement = "preferences";
    const string kstrXMLWorkingDirectoryElement = "working_directory";
    const string kstrXMLRequireFilenameElement = "require_filename";
    const string kstrXMLAddDateToFilenameElement = "add_date_to_filename";
    const string kstrXMLMinimizeDelayElement = "minimize_delay";
    const string kstrXMLDelayAttribute = "delay";
    const string kstrXMLShowConfirmationElement = "show_confirmation";
    const string kstrXMLHideFilenamesElement = "hide_filenames";
    const string kstrXMLWindowPositionsElement = "window_positions";
    const string kstrXMLPillPositionsElement = "pill_positions";
    const string kstrXMLPillExpanded = "pill_expanded";

    string m_strWorkingDirectory;
    bool m_bRequireFilename;
    bool m_bHideFilenames;
    bool m_bAddDateToFilename;

    bool m_bMinimize;
    int m_iMinimizeDelay;

    bool m_bShowConfirmation;

    /// <summary>
    /// Null means no position was saved; it is filled on load only when exactly four values are
    /// found.
    /// </summary>
    int[] m_iaWindowPosition; // 4 values: left, top, width, height
    public int[] WindowPosition { get { return m_iaWindowPosition; } set { m_iaWindowPosition = value; } }

    /// <summary>
    /// Null means no position was saved; it is filled on load only when exactly two values are
    /// found.
    /// </summary>
    int[] m_iaPillPosition; // 2 values: left , top
    public int[] PillPosition { get { return m_iaPillPosition; } set { m_iaPillPosition = value; } }

    /// <summary>
    /// Determine the filename where the Preferences are saved based on the currently logged in user
    /// </summary>
    string PreferencesFilePath
    {
      get
      {
        return FileUtils.GetDorraTraAppDataPath() + "\\" + kPreferencesFilename;
      }
    }

    bool m_bPillExpanded;

    /// <summary>
    /// Create a new preferences object for the Datastore
    /// </summary>
    public PreferencesData()
    {
      // If loading throws partway through, fields read before the failure keep their loaded values
      // and the rest keep these defaults.
      string strPreferencesFilePath = PreferencesFilePath;

      // Initialize Defaults
      m_strWorkingDirectory = FileUtils.GetDefaultDataFolderPath();
      m_bRequireFilename = true;
      m_bHideFilenames = false;
      m_bAddDateToFilename = false;

      m_bMinimize = true;
      m_iMinimizeDelay = 10;
      m_bShowConfirmation = true;
      m_bPillExpanded = true;
      
      // Now load from the preferences file if it exists
      try
      {
        if (!File.Exists(strPreferencesFilePath))
        {
          // On the first run, a file holding the defaults is written so that later runs load it.
          SavePreferences();
        }
        else
        {
          LoadPreferences();
        }
      }
      catch (Exception e)
      {
        ClientLogging.Instance.Log("FAILURE LOADING PREFERENCES.");
        ClientLogging.Instance.LogException(e);
      }
    }

    /// <summary>
    /// The reader only moves forward, so elements must be read in the same order SavePreferences
    /// writes them. If one element is absent, ReadToFollowing runs to the end of the file and every
    /// later element also keeps its default. The positions, left out when null, are read only where
    /// they come next, so their absence does not lose what follows.
    /// </summary>
    bool LoadPreferences()
    {
      string strPreferencesFilePath = PreferencesFilePath;

      XmlTextReader xmlReader = new XmlTextReader(strPreferencesFilePath);
      // With no resolver, the reader does not fetch external resources referenced by the file.
      xmlReader.XmlResolver = null;
      xmlReader.MoveToElement();

      if (xmlReader.ReadToFollowing(kstrXMLWorkingDirectoryElement))
      {
        m_strWorkingDirectory = xmlReader.ReadElementString();
      }

      if (xmlReader.ReadToFollowing(kstrXMLRequireFilenameElement))
      {
        // Booleans are matched against "True", which bool.ToString writes; any other text,
        // including "true", reads as false.
        m_bRequireFilename = (xmlReader.ReadElementString() == "True");
      }
      if (xmlReader.ReadToFollowing(kstrXMLAddDateToFilenameElement))
      {
        m_bAddDateToFilename = (xmlReader.ReadElementString() == "True");
      }

      if (xmlReader.ReadToFollowing(kstrXMLMinimizeDelayElement))
      {
        // The delay attribute must be read before ReadElementString moves past the element. If
        // attributes exist but there is no delay, or its text is not an integer, int.Parse throws
        // and the rest of the load is abandoned.
        if (xmlReader.HasAttributes)
        {
          m_iMinimizeDelay = int.Parse(xmlReader.GetAttribute(kstrXMLDelayAttribute));
        }
        m_bMinimize = (xmlReader.ReadElementString() == "True");        
      }

      if (xmlReader.ReadToFollowing(kstrXMLShowConfirmationElement))
      {
        m_bShowConfirmation = (xmlReader.ReadElementString() == "True");
      }

      if (xmlReader.ReadToFollowing(kstrXMLHideFilenamesElement))
      {
        m_bHideFilenames = (xmlReader.ReadElementString() == "True");
      }

      // Window Positions
      this.WindowPosition = null;
      // IsStartElement skips whitespace and tests only the next element, without searching ahead.
      // For example, "10,20,800,600" gives left 10, top 20, width 800 and height 600. Any count
      // other than four leaves WindowPosition null, and a non-integer part throws.
      if (xmlReader.IsStartElement(kstrXMLWindowPositionsElement))
      {
        string positions = xmlReader.ReadElementString();
        string[] stringDelimiter = { "," };
        string[] arrayStr = positions.Split(stringDelimiter, StringSplitOptions.None);

        if (arrayStr.Length == 4)
        {
          this.WindowPosition = new int[4];
          this.WindowPosition[0] = int.Parse(arrayStr[0]);
          this.WindowPosition[1] = int.Parse(arrayStr[1]);
          this.WindowPosition[2] = int.Parse(arrayStr[2]);
          this.WindowPosition[3] = int.Parse(arrayStr[3]);
        }
      }

      // Pill Positions
      this.PillPosition = null;
      // Checked in the same way as the window element; for example, "5,7" gives left 5 and top 7,
      // and any other count leaves PillPosition null.
      if (xmlReader.IsStartElement(kstrXMLPillPositionsElement))
      {
        string positions = xmlReader.ReadElementString();
        string[] stringDelimiter = { "," };
        string[] arrayStr = positions.Split(stringDelimiter, StringSplitOptions.None);

        if (arrayStr.Length == 2)
        {
          this.PillPosition = new int[2];
          this.PillPosition[0] = int.Parse(arrayStr[0]);
          this.PillPosition[1] = int.Parse(arrayStr[1]);
        }
      }

      // Uses ReadToFollowing again, so it is found whether or not either position element came
      // before it.
      if (xmlReader.ReadToFollowing(kstrXMLPillExpanded))
      {
        m_bPillExpanded = (xmlReader.ReadElementString() == "True");
      }

      xmlReader.Close();

      return true;
    }

    /// <summary>
    /// Returns null when the parsed value is below minimum; for example, "5" with minimum 10 gives
    /// null, and "12" gives 12. Non-numeric input makes int.Parse throw.
    /// </summary>
    private int? ParseValidNumber(string input, int minimum)
    {
      int? result = null;
      int iResult = int.Parse(input);
      if (iResult >= minimum)
        result = iResult;


      return result;
    }

    /// <summary>
    /// Rewrites the whole file each time and creates its folder first. The element order here is
    /// the order LoadPreferences expects.
    /// </summary>
    public bool SavePreferences()
    {
      string strPreferencesFilePath = PreferencesFilePath;

      /* make sure directory exists first */
      FileInfo inFile = new FileInfo(strPreferencesFilePath);

      if (!inFile.Directory.Exists)
      {
        inFile.Directory.Create();
      }

      // Indented output adds whitespace between elements, which the reader's IsStartElement skips.
      XmlTextWriter xmlTextWriter = new XmlTextWriter(strPreferencesFilePath, Encoding.UTF8);
      xmlTextWriter.Formatting = Formatting.Indented;

      xmlTextWriter.WriteStartDocument();
      xmlTextWriter.WriteStartElement(kstrXMLPreferencesElement);

      xmlTextWriter.WriteStartElement(kstrXMLWorkingDirectoryElement);
      xmlTextWriter.WriteString(m_strWorkingDirectory);
      xmlTextWriter.WriteEndElement();

      xmlTextWriter.WriteStartElement(kstrXMLRequireFilenameElement);
      xmlTextWriter.WriteString(m_bRequireFilename.ToString());
      xmlTextWriter.WriteEndElement();

      xmlTextWriter.WriteStartElement(kstrXMLAddDateToFilenameElement);
      xmlTextWriter.WriteString(m_bAddDateToFilename.ToString());
      xmlTextWriter.WriteEndElement();

      xmlTextWriter.WriteStartElement(kstrXMLMinimizeDelayElement);
      // The delay goes in an attribute and the flag in the text, so the defaults write
      // <minimize_delay delay="10">True</minimize_delay>.
      xmlTextWriter.WriteAttributeString(kstrXMLDelayAttribute, m_iMinimizeDelay.ToString());
      xmlTextWriter.WriteString(m_bMinimize.ToString());
      xmlTextWriter.WriteEndElement();

      xmlTextWriter.WriteStartElement(kstrXMLShowConfirmationElement);
      xmlTextWriter.WriteString(m_bShowConfirmation.ToString());
      xmlTextWriter.WriteEndElement();

      xmlTextWriter.WriteStartElement(kstrXMLHideFilenamesElement);
      xmlTextWriter.WriteString(m_bHideFilenames.ToString());
      xmlTextWriter.WriteEndElement();

      // Left out when null. A non-null array must hold at least four entries, or the indexing
      // below throws.
      if (m_iaWindowPosition != null)
      {
        xmlTextWriter.WriteStartElement(kstrXMLWindowPositionsElement);
        {
          string[] a = new string[4] { m_iaWindowPosition[0].ToString(), m_iaWindowPosition[1].ToString(), m_iaWindowPosition[2].ToString(), m_iaWindowPosition[3].ToString() };
          xmlTextWriter.WriteString(string.Join(",", a));
        }

        xmlTextWriter.WriteEndElement();
      }

      // Left out when null. A non-null array must hold at least two entries, or the indexing below
      // throws.
      if (m_iaPillPosition != null)
      {
        xmlTextWriter.WriteStartElement(kstrXMLPillPositionsElement);
        {
          string[] a = new string[2] { m_iaPillPosition[0].ToString(), m_iaPillPosition[1].ToString() };
          xmlTextWriter.WriteString(string.Join(",", a));
        }

        xmlTextWriter.WriteEndElement();
      }

      xmlTextWriter.WriteStartElement(kstrXMLPillExpanded);
      xmlTextWriter.WriteString(m_bPillExpanded.ToString());
      xmlTextWriter.WriteEndElement();

      xmlTextWriter.WriteEndElement();
      xmlTextWriter.WriteEndDocument();
      // Write errors propagate to the caller; when called from the constructor, they are caught
      // and logged there.
      xmlTextWriter.Flush();
      xmlTextWriter.Close();

      return true;
    }

    #region Property Accessors
    public string WorkingDirectory
    {
      get { return m_strWorkingDirectory; }
      set { m_strWorkingDirectory = value; }
    }
    public bool RequireFilename
    {
      get { return m_bRequireFilename; }
      set { m_bRequireFilename = value; }
    }
    public bool AddDateToFilename
    {
      get { return m_bAddDateToFilename; }
      set { m_bAddDateToFilename = value; }
    }
    public bool Minimize
    {
      get { return m_bMinimize; }
      set { m_bMinimize = value; }
    }
    public int MinimizeDelay
    {
      get { return m_iMinimizeDelay; }
      set { m_iMinimizeDelay = value; }
    }
    public bool ShowConfirmation
    {
      get { return m_bShowConfirmation; }
      set { m_bShowConfirmation = value; }
    }
    public bool HideFilenames
    {
      get { return m_bHideFilenames; }
      set { m_bHideFilenames = value; }
    }
    public bool PillExpanded
    {
      get { return m_bPillExpanded; }
      set { m_bPillExpanded = value; }
    }
    #endregion Property Accessors
  }
}
