/*
 * A WPF dialog for editing favorites. It shows saved Locations as CustomCheckBox rows, each
 * carrying its Location in Tag. Folders can be added by browsing, and folders, .url files and web
 * links by dragging them onto the list. Checked rows are removed, and OK rewrites the stored
 * favorites from the rows. DragEnter inspects the drag data once and caches it in DraggedPaths or
 * DraggedHyperLink for Drop to use. mDuplicateCount is reset at the start of each browse or drop
 * and reported at its end.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using System.Text;
using Forms = System.Windows.Forms;

namespace GarlaTia
{
  public partial class FavoritesManager : Window
  {
    /// <summary>
    /// Counts paths rejected as duplicates during one browse or drop; DisplayDuplicateMessage reads
    /// it afterwards.
    /// </summary>
    private int mDuplicateCount;
    private Brush TextForeground;
    private Forms.FolderBrowserDialog openFolderDialog = new Forms.FolderBrowserDialog();
    /// <summary>
    /// Computed once in DragEnter and repeated on every DragOver, so the drag data is not
    /// re-examined on each mouse move.
    /// </summary>
    private DragDropEffects validFavoritesItem = DragDropEffects.None;
    /// <summary>
    /// Filled by FavoritesItem_Check for file drops; it is reset to null at each DragEnter and
    /// stays null when the drop is a link.
    /// </summary>
    string[] DraggedPaths = null;
    /// <summary>
    /// Filled by FavoritesItem_Check for dragged web links; it is reset to null at each DragEnter
    /// and stays null for file drops.
    /// </summary>
    Location DraggedHyperLink = null;

    public FavoritesManager()
    {
      InitializeComponent();
    }

    #region Init

    /// <summary>
    /// A failure while loading is shown and logged rather than thrown; rows added before the
    /// failure stay in the list.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
      try
      {
        TextForeground = lstFavorites.Foreground;
        Favorites favs = new Favorites();

        //Ascending Sort
        lstFavorites.Items.SortDescriptions.Add(new SortDescription("Filename", ListSortDirection.Ascending));

        // The list sorts on CustomCheckBox.Filename, which AddNewItem sets from the Location's
        // Name, so rows are ordered by name rather than by path.
        foreach (Location item in favs.GetLocations())
        {
          AddNewItem(item.Kind, item.Path, item.Name);
        }
      }
      catch (Exception ex)
      {
        string msg = "Unexpected Error loading favorites.\n\n" + ex.Message;
        ShowError(msg);
        ClientLogging.Instance.Log(msg);
        ClientLogging.Instance.LogException(ex);
      }

    }

    #endregion

    #region Display Info
    /// <summary>
    /// Topmost is turned off while the message box is open and then set to true, whatever its
    /// earlier value was.
    /// </summary>
    private void ShowError(string err)
    {
      this.Topmost = false;
      MessageBox.Show(err, "NEO Share Favorites");
      this.Topmost = true;
    }
    #endregion

    #region Add New Item
    /// <summary>
    /// A folder given no name takes its last path segment; for example, C:\Data\Reports gets the
    /// name "Reports".
    /// </summary>
    private void AddNewItem(LocationKind kind, string path, string name)
    {
      Location loc = new Location();
      loc.Kind = kind;
      loc.Path = path;
      loc.Name = name;

      if (kind == LocationKind.folder && String.IsNullOrEmpty(name))
      {
        DirectoryInfo folder = new DirectoryInfo(path);
        loc.Name = folder.Name;
      }

      AddNewItem(loc);
    }

    /// <summary>
    /// Rejects a Location whose Path exactly matches a listed one, comparing case-sensitively.
    /// Otherwise it wraps the Location in a row whose Tag is read back later by IsFavoriteDuplicate
    /// and btnOK_Click. Items loaded from the file reach this check too, so a repeated line in the
    /// file raises this message.
    /// </summary>
    private void AddNewItem(Location location)
    {
      foreach (CustomCheckBox item in lstFavorites.Items)
      {
        Location loc = item.Tag as Location;
        if (location.Path == loc.Path)
        {
          ShowError("Favorite not added as item already exists: " + loc.Path);
          return;
        }
      }

      CustomCheckBox newItem = new CustomCheckBox();
      newItem.Tag = location;
      newItem.Filename = location.Name;
      newItem.HideAvailabilityColumn();

      lstFavorites.Items.Add(newItem);
      // Clearing the selection makes ListSelectionChanged empty the path box if a row was
      // selected.
      lstFavorites.SelectedItem = null;
      lstFavorites.Items.Refresh();

      UpdateDropPromptVisibility();
    }
    #endregion
    #region Button Click Events

    #region Add Button

    private void btnAdd_Click(object sender, RoutedEventArgs e)
    {
      BrowseFolderAndAdd();
    }

    #endregion

    #region Remove Button

    /// <summary>
    /// Checked rows are gathered first and removed afterwards, because removing from Items while
    /// enumerating it throws.
    /// </summary>
    private void clkRemoveFavorite(object sender, RoutedEventArgs e)
    {
      List<CustomCheckBox> itemsToDelete = new List<CustomCheckBox>();
      foreach (CustomCheckBox item in lstFavorites.Items)
      {
        if (item.IsChecked == true)
          itemsToDelete.Add(item);
      }

      if (itemsToDelete.Count == 0)
      {
        ShowError("Please check a favorite to Remove");
      }
      else
      {
        foreach (CustomCheckBox item in itemsToDelete)
        {
          lstFavorites.Items.Remove(item);
        }
      }

      UpdateDropPromptVisibility();
    }

    #endregion
 
    /// <summary>
    /// The drop prompt shows only while the list has no rows.
    /// </summary>
    private void UpdateDropPromptVisibility()
    {
      lblManageFavoritesPrompt.Visibility = lstFavorites.Items.Count == 0
                          ? Visibility.Visible
                          : Visibility.Hidden;
    }

    #region OK/Cancel Buttons

    /// <summary>
    /// A new Favorites reads the file, so it is cleared to make the saved file match the dialog's
    /// rows exactly, including removals. A Tag that is not a Location becomes null and is skipped
    /// by Add. DialogResult is set only when the save succeeds, and Close runs in either case.
    /// </summary>
    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
      string errMsg = "Error Saving Favorites list. ";  // for display (or logging)

      try
      {
        Favorites favs = new Favorites();
        favs.Clear();
        foreach (CustomCheckBox fav in lstFavorites.Items)
        {
          favs.Add(fav.Tag as Location);
        }

        favs.Save();
        DialogResult = true;
      }
      catch (Exception ex)
      {
        string msg = errMsg + "\n" + ex.Message;
        ShowError(msg);
        ClientLogging.Instance.Log(msg);
        ClientLogging.Instance.LogException(ex);
      }

      Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }
    #endregion

    #endregion

    #region Misc-Private Methods

    /// <summary>
    /// Adds a single folder chosen in the WinForms dialog. A duplicate increments mDuplicateCount,
    /// so the shared message reports it instead of AddNewItem's own error.
    /// </summary>
    private void BrowseFolderAndAdd()
    {
      try
      {
        mDuplicateCount = 0;
        openFolderDialog.Description = "Select Favorites Folder";
        if (openFolderDialog.ShowDialog() == Forms.DialogResult.OK)
        {
          if (IsFavoriteDuplicate(openFolderDialog.SelectedPath))
            mDuplicateCount++;
          else
            AddNewItem(LocationKind.folder, openFolderDialog.SelectedPath, null);

          DisplayDuplicateMessage();
        }
      }
      catch (Exception ex)
      {
        string msg = "Error encountered attempting to Browse for a Folder: " + Environment.NewLine + ex.Message;
        ShowError(msg);
        ClientLogging.Instance.Log(msg);
        ClientLogging.Instance.LogException(ex);
      }
    }

    /// <summary>
    /// One duplicate gets the singular message and more than one the plural; zero shows nothing.
    /// </summary>
    private void DisplayDuplicateMessage()
    {
      if (mDuplicateCount == 1)
        ShowError("A Favorite could not be added because it already exists");
      else if (mDuplicateCount > 1)
        ShowError("Some Favorites could not be added because they already exist");
    }

    /// <summary>
    /// Shows the selected row's Path. The placeholder stays when the row or its Tag is not of the
    /// expected type, and no selection empties the box.
    /// </summary>
    private void ListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      string displayTxt = string.Empty;
      if (lstFavorites.SelectedIndex != -1)
      {
        displayTxt = "ERROR READING LOCATION!";
        CustomCheckBox item = lstFavorites.Items[lstFavorites.SelectedIndex] as CustomCheckBox;
        if (item != null)
        {
          Location loc = item.Tag as Location;
          if (loc != null)
          {
            displayTxt = loc.Path;
          }
        }
      }
      txtSelectedItemPath.Text = displayTxt;

    }
    #endregion

    #region Drop Target Functionality

    /// <summary>
    /// Runs the expensive check once per drag and caches the effect along with the extracted paths
    /// or link.
    /// </summary>
    private void lstFavorites_DragEnter(object sender, DragEventArgs e)
    {
      this.validFavoritesItem = FavoritesItem_Check(e);
      e.Effects = this.validFavoritesItem;
      e.Handled = true;
    }

    private void lstFavorites_DragOver(object sender, DragEventArgs e)
    {
      e.Effects = this.validFavoritesItem;
      e.Handled = true;
    }

    /// <summary>
    /// Uses the paths or link cached at DragEnter rather than re-reading e.Data. Cached paths take
    /// precedence over a cached link, and each path is either a .url file or a folder, as filtered
    /// by FavoritesItem_Check.
    /// </summary>
    private void lstFavorites_Drop(object sender, DragEventArgs e)
    {
      // ALLOW DROP of Windows Explorer folders and .URL files
      mDuplicateCount = 0;
      if (DraggedPaths != null)
      {
        foreach (string filepath in DraggedPaths)
        {
          // Only the first line starting with "URL=" counts, and the 4-character prefix is
          // removed, so "URL=abc" yields "abc". The match is case-sensitive, so a line starting
          // with "url=" is ignored.
          if (filepath.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
          {
            FileInfo urlFile = new FileInfo(filepath);
            try
            {
              if (urlFile.Exists)
              {
                // AddNewItem as web kind
                var urlFileStrArray = File.ReadAllLines(filepath);
                string uri = string.Empty;
                foreach (var str in urlFileStrArray)
                {
                  if (!string.IsNullOrEmpty(str) && str.StartsWith("URL="))
                  {
                    uri = str.Remove(0, 4);
                    break;
                  }
                }

                if (!string.IsNullOrEmpty(uri))
                {
                  // Duplicates are counted before the naming dialog opens, so they never prompt. A
                  // cancelled dialog adds nothing and counts as no duplicate.
                  if (IsFavoriteDuplicate(uri))
                    mDuplicateCount++;
                  else
                  {
                    //open URL display dialog
                    URLDialogBox dialog = new URLDialogBox(uri);
                    dialog.Owner = this;

                    // Show Dialog
                    bool? dialogResult = dialog.ShowDialog();
                    if (dialogResult == true)
                    {
                      string urlDisplayName = dialog.URLName;
                      AddNewItem(LocationKind.web, uri, urlDisplayName);
                    }
                  }
                }
              }

            }
            catch (Exception ex)
            {
              // An error reading one .url file is logged and the loop moves on to the next dropped
              // path.
              ClientLogging.Instance.LogException(ex);
            }
          }
          else
          {
            // Any other path here passed FavoritesItem_Check as an existing directory, so it is
            // added as a folder named after its last segment.
            if (IsFavoriteDuplicate(filepath))
              mDuplicateCount++;
            else
              AddNewItem(LocationKind.folder, filepath, null);
          }
        }
      }
      else if (DraggedHyperLink != null)
      {
        if (IsFavoriteDuplicate(DraggedHyperLink.Path))
          mDuplicateCount++;
        else
        {
          //open URL display dialog
          URLDialogBox dialog = new URLDialogBox(DraggedHyperLink.Path);
          dialog.Owner = this;

          // Show Dialog
          bool? dialogResult = dialog.ShowDialog();
          if (dialogResult == true)
          {
            string urlName = dialog.URLName;
            AddNewItem(LocationKind.web, DraggedHyperLink.Path, urlName);
          }
        }
      }

      DisplayDuplicateMessage();
    }

    /// <summary>
    /// Uses an exact, case-sensitive comparison against every row's Path, so "C:\A" and "c:\a"
    /// count as different favorites.
    /// </summary>
    private bool IsFavoriteDuplicate(string inPathOrUri)
    {
      Location loc;
      foreach (CustomCheckBox item in lstFavorites.Items)
      {
        loc = item.Tag as Location;
        if (inPathOrUri == loc.Path)
          return true;
      }

      return false;
    }

    /// <summary>
    /// Clears both caches, then accepts either a file drop or a link. For files, only existing .url
    /// files and existing directories are kept, because &amp;&amp; binds tighter than ||. Copy is
    /// returned only if at least one path survives, and the others are dropped silently. A link
    /// returns Link.
    /// </summary>
    DragDropEffects FavoritesItem_Check(DragEventArgs e)
    {
      DragDropEffects okEffects = DragDropEffects.None;
      DraggedHyperLink = null;
      DraggedPaths = null;

      if (e.Data.GetDataPresent(DataFormats.FileDrop))
      {
        List<string> validPaths = new List<string>();

        string[] droppedPaths = (string[])e.Data.GetData(DataFormats.FileDrop, false);
        // only copy folders or .url files, could be (multi-)dragging...
        // NOTE: Filedrop gives full paths
        foreach (string path in droppedPaths)
        {
          if (File.Exists(path) &&
              path.EndsWith(".url", StringComparison.OrdinalIgnoreCase) ||
              Directory.Exists(path))
            validPaths.Add(path);
        }

        if (validPaths.Count > 0)
        {
          this.DraggedPaths = validPaths.ToArray();
          okEffects = DragDropEffects.Copy;
        }
      }
      else if (e.Data.GetDataPresent("UniformResourceLocator"))
      {
        // check for Windows Explorer URL Link, remove leading null terminated character
        object uriObj = e.Data.GetData("UniformResourceLocator");
        MemoryStream objMemStream = uriObj as MemoryStream;
        byte[] byteLinkArray = objMemStream.ToArray();
        // The link bytes are decoded as ASCII, and the Path below is cut at the first '\0', so
        // only the text before that terminator is kept.
        string uri = Encoding.ASCII.GetString(byteLinkArray);

        DraggedHyperLink = new Location();
        DraggedHyperLink.Kind = LocationKind.web;
        DraggedHyperLink.Path = uri.Substring(0, uri.IndexOf('\0'));
        DraggedHyperLink.Name = null;

        okEffects = DragDropEffects.Link;
      }

      return okEffects;
    }

    /// <summary>
    /// On every layout pass, re-hooks the Foreground listener on each realized row container.
    /// Removing before adding leaves one handler per container, however often this runs.
    /// </summary>
    private void lstFavorites_LayoutUpdated(object sender, EventArgs e)
    {
      var prop = DependencyPropertyDescriptor.FromProperty(Control.ForegroundProperty, typeof(ListViewItem));
      for (int i = 0; i < this.lstFavorites.Items.Count; i++)
      {
        ListViewItem container = this.lstFavorites.ItemContainerGenerator.ContainerFromIndex(i) as ListViewItem;
        if (container != null)
        {
          prop.RemoveValueChanged(container, OnForegroundChanged);
          prop.AddValueChanged(container, OnForegroundChanged);
        }
      }
    }

    /// <summary>
    /// Searches depth-first: each child is tested, then its own subtree is searched before the next
    /// sibling. Returns the first match, or null when none exists.
    /// </summary>
    childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
    {
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(obj, i);
        if (child != null && child is childItem)
          return (childItem)child;
        else
        {
          childItem childOfChild = FindVisualChild<childItem>(child);
          if (childOfChild != null)
            return childOfChild;
        }
      }
      return null;
    }

    /// <summary>
    /// Copies the row's current Foreground onto the checkbox's FileDropName so its text follows the
    /// row's color.
    /// </summary>
    private void OnForegroundChanged(object sender, EventArgs e)
    {
      ListViewItem item = (ListViewItem)sender;
      CustomCheckBox ccb = FindVisualChild<CustomCheckBox>(item);
      ccb.FileDropName.Foreground = item.Foreground;
    }
    #endregion
  }
}
