/*
 * Describes one file entry: its display filename, anonymous name, source, availability flags and a
 * per-instance id. Items sort by Filename, and display with a ".txt.lnk" suffix turned back into
 * ".txt".
 */
using System;

namespace GarlaTia
{

  public class FileItem : IComparable<FileItem>
  {
    // A list is composed of instances of this class
    #region Variables

    string mId;
    string mAnonymousName;
    string mFilename;
    string mNEOSource;
    bool mIsAvailable;
    bool mExists;

    #endregion


    #region Public Accessors and Delegates
    /// <summary>
    /// The clone copies every field, including id, so a clone shares its source's id.
    /// </summary>
    public object Clone()
    {
      return this.MemberwiseClone();
    }

    public string id
    {
      get { return mId; }
      set { mId = value; }
    }
    public string AnonymousName
    {
      get { return mAnonymousName; }
      set { mAnonymousName = value; }
    }

    public string Filename
    {
      get { return mFilename; }
      set { mFilename = value; }
    }

    /// <summary>
    /// The suffix match ignores case; for example, "notes.TXT.lnk" loses its last 8 characters and
    /// shows as "notes.txt". Other names are returned unchanged.
    /// </summary>
    public string FilenameDisplay()
    {
      string s = mFilename;

      //reversing our mangling of filenames with .txt in them
      if (s.EndsWith(".txt.lnk", true, null))
      {
        s = s.Substring(0, s.Length - 8) + ".txt";
      }
      return s;
    }

    public string NEOSource
    {
      get { return mNEOSource; }
      set { mNEOSource = value; }
    }

    public bool IsAvailable
    {
      get { return mIsAvailable; }
      set { mIsAvailable = value; }
    }

    public bool Exists
    {
      get { return mExists; }
      set { mExists = value; }
    }

    public FileItem(string filename, string anonymousname, string neosource, bool available, bool exists)
    {
      this.Filename = filename;
      this.AnonymousName = anonymousname;
      this.NEOSource = neosource;
      this.IsAvailable = available;
      this.Exists = exists; //just this file on host, not across peers

      // build the ID
      this.id = BuildId(filename);

    }

    /// <summary>
    /// Hashes a new GUID string joined with the filename into a decimal string. Two items with the
    /// same filename still get different ids, but a 32-bit hash makes distinct ids likely rather
    /// than assured.
    /// </summary>
    private string BuildId(string stringFodder)
    {
      string GUIDstring = System.Guid.NewGuid().ToString() + stringFodder;
      GUIDstring = GUIDstring.GetHashCode().ToString();
      return GUIDstring;
    }
    public override string ToString()
    {
      return FilenameDisplay();
    }
    #region IComparable<FileItem> Members

    /// <summary>
    /// Compares the raw Filename with a culture-sensitive string comparison, not the display form.
    /// </summary>
    public int CompareTo(FileItem other)
    {
      return Filename.CompareTo(other.Filename);
    }
    #endregion
    
    public delegate void FileItemCallback(FileItem item);
    #endregion Public Accessors and Delegates
  }
}
