/*
 * Holds a fixed-size array of file descriptions and looks entries up by id, by 1-based position or
 * by index. Entries come from an array copied in the constructor, or are set slot by slot after
 * sizing. The paging method returns a slice of the array plus synthetic "next"/"previous" entries
 * whose Ids carry a neighbouring start index after "~~~".
 */
using System;

namespace GarlaTia
{
	public class NEOFileList
	{
		private FileDescription[] mFileDescs;

		public int GetLength()
		{
			if (mFileDescs != null)
			{
				return mFileDescs.Length;
			}
			else
			{
				return 0;
			}
		}

		public NEOFileList(int count)
		{
			mFileDescs = new FileDescription[count];
		}

		public NEOFileList(Array fileDescriptions)
		{
			mFileDescs = new FileDescription[fileDescriptions.Length];
			fileDescriptions.CopyTo(mFileDescs, 0);
		}

		public void SetFileDescription(FileDescription inFileDesc, int index)
		{
			mFileDescs[index] = inFileDesc;
		}

		public string GetFilenameByFileId(string id)
		{
			string filename = string.Empty;
			// The first match wins, and an unknown id yields the empty string.
			foreach (var filedesc in mFileDescs)
			{
				if (id == filedesc.Id)
				{
					filename = filedesc.Name;
					break;
				}
			}
			return filename;
		}

		public string GetFilenameByFilePosition(string position)
		{
			// Position is 1-based text, so "3" reads slot 2, and non-numeric text makes int.Parse
			// throw.
			int index = int.Parse(position) - 1;

			if (index < 0 || index >= mFileDescs.Length)
				throw new ArgumentException();

			FileDescription desc = mFileDescs[index];
			return desc.Name;
		}

		public FileDescription GetNEOFileDesc(int inIndex)
		{
			if (inIndex < 0 || inIndex >= mFileDescs.Length)
				throw new ArgumentException();

			return mFileDescs[inIndex];
		}

		public FileDescription[] GetNEOFileList(int inIndex, int inMaxLength, bool inWithNavigation)
		{
			/* Inlcudes the element on inIndex in the list */
			bool haveNext = false;
			bool havePrevious = false;
			int length = inMaxLength;
			int newLength = length;

			// Clamps the page to the array end: with 25 entries, inIndex 20 and max 10, length
			// becomes 5.
			if (inIndex + inMaxLength > mFileDescs.Length)
			{
				length = mFileDescs.Length - inIndex;
				newLength = length;
			}
			// A "next" slot is added only when entries remain past the page. With 25 entries,
			// inIndex 10 and max 10, the result is 10 items plus next ("~~~20") and previous
			// ("~~~0"), 12 in all.
			if (inIndex + inMaxLength < mFileDescs.Length)
			{
				haveNext = true;
				newLength++;
			}
			if (inIndex > 0)
			{
				havePrevious = true;
				newLength++;
			}

			FileDescription[] retVal = new FileDescription[newLength];

			int sourceIndex = inIndex;
			int i;
			for (i = 0; i < length; i++)
			{
				retVal[i] = mFileDescs[sourceIndex];
				sourceIndex++;
			}

			// Navigation slots follow the copied entries, with next placed before previous.
			if (haveNext)
			{
				retVal[i].Id = string.Format("~~~{0:d}", (inIndex + length));
				retVal[i].Name = "next >>>";
				retVal[i].Date = "";
				retVal[i].Key = "";
				i++;
			}

			if (havePrevious)
			{
				retVal[i].Id = string.Format("~~~{0:d}", (inIndex - inMaxLength));
				retVal[i].Name = "previous <<<";
				retVal[i].Date = "";
				retVal[i].Key = "";
			}

			return retVal;
		}
	} // public class NEOFileList

}//namespace GarlaTia
