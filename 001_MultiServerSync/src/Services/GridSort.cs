using System.Windows.Controls;

namespace MultiServerSync.Services;

// Marks the state for saving whenever a grid's sort changes,
// so the chosen sort is kept.
public static class GridSort
{
    public static void Keep(DataGrid grid, string key)
    {
        // An empty key means the grid's sort is not kept.
        if (string.IsNullOrEmpty(key))
            return;

        grid.Sorting += delegate
        {
            AppState.Current.MarkDirty();
        };
    }
}
