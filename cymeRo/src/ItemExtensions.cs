/*
 * Decides whether items in an ItemSelectionViewModel should show an unsynchronised error, based on
 * item count, whether each item has a sync frame, and how many distinct file names there are.
 */
using System;
using System.Linq;

internal static class ItemExtensions
{
    public static bool HasSingleFileName(this ItemSelectionViewModel model)
    {
        // File names are compared ignoring case; an empty item list gives a count of 0 and so
        // returns true.
        return model.Items.Select(item => item.FileName).Distinct(StringComparer.InvariantCultureIgnoreCase).Count() <= 1;
    }

    public static bool RequiresSyncCheck(this ItemSelectionViewModel model)
    {
        // A check is needed only with several items where some lack a sync frame. With one shared
        // file name and no sync frames at all, no check is needed; e.g. two different files, one
        // synced, gives true.
        if (!model.HasMultipleItems) return false;
        if (model.Items.All(item => item.HasSyncFrame)) return false;
        if (HasSingleFileName(model))
        {
            if (model.Items.All(item => !item.HasSyncFrame)) return false;
        }
        return true;
    }

    public static void UpdateUnsyncErrors(this ItemSelectionViewModel model)
    {
        bool checkSync = RequiresSyncCheck(model);
        foreach (var item in model.Items)
        {
            // When no check is required every flag is cleared; otherwise exactly the items without
            // a sync frame are flagged.
            item.ShowUnsyncError = checkSync ? !item.HasSyncFrame : false;
        }
    }
}
