/*
 * Keeps update metadata in an ArrayList, in insertion order, for the device library, which reads
 * it back through GetCount and GetFirmwareUpdate.
 */
using System.Collections;

using ZuneWmduLib;

namespace WPDeviceUpdater
{
    public class UpdateCollection : IFirmwareUpdateCollection, IWmduUpdateCollection
    {
        private ArrayList updates = new ArrayList();

        public void Add(FirmwareMetadata update)
        {
            AddUpdate(update);
        }

        public void AddUpdate(IFirmwareMetadata pUpdate)
        {
            // Null entries are dropped, so the count covers only real updates.
            if (pUpdate != null)
            {
                updates.Add(pUpdate);
            }
        }

        public void Clear()
        {
            updates.Clear();
        }

        public void GetCount(out uint pcUpdates)
        {
            pcUpdates = (uint)updates.Count;
        }

        public void GetFirmwareUpdate(uint nIndex, out IFirmwareMetadata ppUpdate)
        {
            // An index at or beyond the count makes ArrayList throw ArgumentOutOfRangeException.
            ppUpdate = (IFirmwareMetadata)updates[(int)nIndex];
        }

        public void SelectFirmwareUpdates(uint cSelectedIndices, ref uint pdwSelectedIndices, int fSelected)
        {
        }

        public void Sort()
        {
        }

        public void Validate()
        {
        }
    }
}
