/*
 * Brings an ObservableCollection into the order and content of a filtered list through removes,
 * inserts, moves and replacements rather than a reset, so rows whose Id stays are never removed
 * and re-added.
 */
using Scanner.Domain.DataReceive;
using System.Collections.ObjectModel;
using System.Linq;

namespace Scanner.Desktop.Shared;

internal static class ReceiveRecordListUpdate
{
    public static void Apply(ObservableCollection<ReceivedRecord> records, IReadOnlyList<ReceivedRecord> filtered)
    {
        var filteredIds = filtered.Select(record => record.Id).ToHashSet(StringComparer.Ordinal);
        var retainedIds = new HashSet<string>(StringComparer.Ordinal);
        // Walks backwards so that RemoveAt never shifts indexes still to be visited; records whose
        // Id is absent from filtered are removed.
        for (var index = records.Count - 1; index >= 0; index--)
        {
            var id = records[index].Id;
            if (filteredIds.Contains(id))
            {
                retainedIds.Add(id);
                continue;
            }

            records.RemoveAt(index);
        }

        // Each step fixes position index. Example: records A,B,C and filtered C,D,A; B is removed
        // giving A,C, C moves from 1 to 0, D is inserted at 1, and A ends at 2.
        for (var index = 0; index < filtered.Count; index++)
        {
            var filteredRecord = filtered[index];
            if (!retainedIds.Contains(filteredRecord.Id))
            {
                records.Insert(index, filteredRecord);
                continue;
            }

            if (records[index].Id != filteredRecord.Id)
            {
                var current = index + 1;
                // Searches only forward, since earlier positions already hold their final records.
                while (records[current].Id != filteredRecord.Id)
                {
                    current++;
                }

                records.Move(current, index);
            }

            // A record with the same Id that compares unequal replaces the old one, so the newer
            // data is shown.
            if (records[index] != filteredRecord)
            {
                records[index] = filteredRecord;
            }
        }
    }
}
