/*
 * Keeps an in-memory list of Location entries that is filled from a per-user prefs file holding
 * one serialized Location per line, and written back whole by Save. The constructor loads the
 * file. Add stores a clone and GetLocations hands out clones, so the list does not hold the
 * caller's own objects. To replace the stored set, a caller runs Clear, then Add for each entry,
 * then Save.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace GarlaTia
{
  class Favorites
  {
    private const string kFavoritesFilename = "com.pelrovex.garlatia.favorites.prefs";
    List<Location> locations = new List<Location>();

    public Favorites()
    {
      Initialize();
    }

    public void Clear()
    {
      locations.Clear();
    }

    private void Initialize()
    {
      String prefsFile = FileUtils.GetGarlaTiaApplicationDataFolder() + "\\" + Favorites.kFavoritesFilename;
      if (File.Exists(prefsFile))
      {
        // A line that fails to deserialize is logged and skipped, so one bad line does not drop
        // the lines after it.
        foreach (string line in File.ReadAllLines(prefsFile))
        {
          Location loc = new Location();
          try
          {
            loc.Deserialize(line);
            Add(loc);
          }
          catch (Exception e)
          {
            ClientLogging.Instance.LogException(e);
          }
        }
      }
    }

    public List<Location> GetLocations()
    {
      return GetLocations(null);
    }

    public List<Location> GetLocations(LocationKind? kind)
    {
      List<Location> list = new List<Location>();

      foreach (Location loc in locations)
      {
        // A null kind matches every entry; otherwise only entries of that kind are copied.
        if (kind != null && kind != loc.Kind)
          continue;

        list.Add((Location)loc.Clone());
      }

      // Sorting uses Location's own ordering, so List.Sort throws if Location provides none.
      list.Sort();

      return list;
    }

    public void Add(Location item)
    {
      // Null items are ignored without error; btnOK_Click relies on this when a Tag is not a
      // Location.
      if (item == null)
      {
        return;
      }

      locations.Add((Location)item.Clone());
    }

    public void Save()
    {
      String prefsFile = FileUtils.GetGarlaTiaApplicationDataFolder() + "\\" + Favorites.kFavoritesFilename;

      StringBuilder sb = new StringBuilder(locations.Count * 200);

      foreach (Location loc in locations)
      {
        sb.AppendLine(loc.Serialize());
      }
      Directory.CreateDirectory(FileUtils.GetGarlaTiaApplicationDataFolder());
      // Replaces the whole file, so entries removed from the list disappear from it.
      // UTF-8, which File.ReadAllLines reads back, so names and paths keep every character.
      File.WriteAllText(prefsFile, sb.ToString(), Encoding.UTF8);
    }

  }
}
